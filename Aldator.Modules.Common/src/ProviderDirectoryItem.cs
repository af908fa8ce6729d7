/*
 * Immutable name-and-type pair listed in the directory; values are kept exactly as given.
 */
namespace Aldator.Modules.Common
{
    public class ProviderDirectoryItem
    {
        public ProviderDirectoryItem(string name, string type)
        {
            Name = name;
            Type = type;
        }
        public string Name { get; }
        public string Type { get; }
    }
}
