using System;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// An attribute representing a method on a <see cref="ReduceApiProcessor"/> or a <see cref="ForEachApiProcessor"/> that is exposed to
    /// the Aldator Service Called Objects REST API backend.
    /// </summary>    
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class SydavanEvalMethodAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the locking mode of the API call.
        /// </summary>
        /// <value>The locking mode.</value>
        public ApiProcessorLockingMode LockingMode { get; set; }
    }
}
