using System;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// An attribute representing a method on a <see cref="MessageProcessor"/> that is exposed to the Aldator Service Called Objects
    /// REST API backend. An <strong><see cref="ApiProcessor"/> should be considered a mutator.</strong>. API processors
    /// can mutate updates in any way. API processors must return an object that is then returned to the client, as well
    /// as an indication of what should be done with the object.
    /// </summary>    
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class SydavanApiMethodAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the locking mode of the API call.
        /// </summary>
        /// <value>The locking mode.</value>
        public ApiProcessorLockingMode LockingMode { get; set; }

        /// <summary>
        /// Gets or sets the string that identifies the given API operation.
        /// </summary>
        /// <value>The operation identifier</value>
        public string? OperationId { get; set; }

        /// <summary>
        /// Gets or sets the policy for what do do when an object is not found during an API call.
        /// </summary>
        /// <value>The object notfound behavior.</value>
        public ObjNotFoundBehavior ObjNotFoundBehavior { get; set; } = ObjNotFoundBehavior.DoNotCreate;
    }
}
