using System;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// A generic exception for Grid modules. This exception has no special behaviors other than
    /// being serializable.
    /// </summary>
    [Serializable]
    public class AldatorModuleException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AldatorModuleException" /> class.
        /// </summary>
        public AldatorModuleException()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AldatorModuleException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public AldatorModuleException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AldatorModuleException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner exception that caused this exception to occur.</param>
        public AldatorModuleException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
