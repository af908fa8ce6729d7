/*
 * Empty sealed internal attribute that declares no usage restrictions or data.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute { }
}
