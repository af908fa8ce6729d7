/*
 * Enums shared by the module abstractions: expiration kind, missing-object handling, locking mode,
 * UI alert severity, processing outcome and backing-store flags.
 */
using Aldator.Client;
using System;
using System.ComponentModel;

namespace Aldator.Modules.Abstractions
{
    public enum ExpirationType
    {
        Absolute,
        Sliding
    }

    public enum ObjNotFoundBehavior
    {
        DoNotCreate,
        Create
    }

    public enum ApiProcessorLockingMode
    {
        None,
        ExclusiveLock
    }

    public enum UIAlertSeverity
    {
        Info,
        Warning,
        Error,
        /// <summary>
        /// None has value 3, so the default severity is Info, not None.
        /// </summary>
        None,

    }

    public enum ProcessingResult
    {
        DoUpdate,
        NoUpdate,
        Remove
    }

    /// <summary>
    /// Values combine as bits, e.g. ReadThrough | WriteBehind is 3.
    /// </summary>
    [Flags]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum BackingStorePolicy
    {
        None = 0,
        ReadThrough = 1,
        WriteBehind = 2
    }
}
