/*
 * Empty sealed marker attribute, internal to its assembly, holding no data.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
