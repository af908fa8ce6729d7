using System;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Refers to the storage policy an object holds in an <see cref="Client.ObjectCache"/>. This is
    /// an "internal" type in the sense that it should not be used by user code. It only exists
    /// because of serialization.
    /// </summary>
    [Flags]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public enum BackingStorePolicy
    {
        /// <summary>
        /// The object has no backing store operations.
        /// </summary>
        None = 0,

        /// <summary>
        /// The object is in read-through mode.
        /// </summary>
        ReadThrough = 1,

        /// <summary>
        /// The object is in write-behind mode.
        /// </summary>
        WriteBehind = 2
    }
}
