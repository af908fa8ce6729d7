/*
 * Module-only attribute that stores one integer version, set once by its constructor.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates which version of C# ref safety rules were used when compiling a module.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Readonly, so the version cannot change after construction.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) => this.Version = version;
    }
}
