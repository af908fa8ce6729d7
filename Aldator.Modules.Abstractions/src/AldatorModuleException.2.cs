/*
 * Exception type for module errors, with the three usual constructors passing message and inner
 * exception to Exception.
 */
using System;

namespace Aldator.Modules.Abstractions
{
    [Serializable]
    public class AldatorModuleException : Exception
    {
        public AldatorModuleException() { }
        public AldatorModuleException(string message) : base(message) { }
        public AldatorModuleException(string message, Exception inner) : base(message, inner) { }
    }
}
