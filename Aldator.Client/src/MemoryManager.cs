using System.IO;

namespace Aldator.Client
{
    /// <summary>
    /// Supplies the streams objects are serialized into before they are sent.
    /// </summary>
    internal static class MemoryManager
    {
        public static MemoryStream GetStream()
        {
            return new MemoryStream();
        }
    }
}
