/*
 * Per-method attribute, inherited and single-use, giving an operation id, locking mode and
 * missing-object behavior; unset enums default to None and DoNotCreate.
 */
using System;

namespace Aldator.Modules.Abstractions
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class SydavanApiMethodAttribute : Attribute
    {
        public ApiProcessorLockingMode LockingMode { get; set; }
        public string OperationId { get; set; }
        public ObjNotFoundBehavior ObjNotFoundBehavior { get; set; }
    }
}
