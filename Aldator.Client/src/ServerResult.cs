namespace Aldator.Client
{
    /// <summary>
    /// Server operation result.
    /// </summary>
    public enum ServerResult : byte
    {
        /// <summary>
        /// Object retrieved from the grid.
        /// </summary>
        Retrieved = 0,

        /// <summary>
        /// Object added to grid.
        /// </summary>
        Added = 1,

        /// <summary>
        /// Updated object in grid.
        /// </summary>
        Updated = 2,

        /// <summary>
        /// Deleted object from the grid.
        /// </summary>
        Removed = 3,

        /// <summary>
        /// Object locked.
        /// </summary>
        Locked = 4,

        /// <summary>
        /// Object unlocked.
        /// </summary>
        Unlocked = 5,

        /// <summary>
        /// An object was not found in the grid.
        /// </summary>
        NotFound = 6,

        /// <summary>
        /// Object already exists in the grid.
        /// </summary>
        AlreadyExistsError = 7,

        /// <summary>
        /// Object already locked.
        /// </summary>
        AlreadyLockedError = 8,

        /// <summary>
        /// Our lock was lost.
        /// </summary>
        LockLostError = 9,

        /// <summary>
        /// Version mismatch when attempting to perform an UpdateChecked() operation.
        /// </summary>
        VersionMismatchError = 10,

        /// <summary>
        /// A read-through operation is in progress on the server.
        /// </summary>
        ReadThroughPending = 11,

        /// <summary>
        /// A result is pending from a SetWithPendingResult() call.
        /// </summary>
        Posted = 12,

        /// <summary>
        /// An exception was thrown from a registered callback on the server.
        /// </summary>
        UnhandledExceptionInCallback = 13,

        /// <summary>
        /// An invokeOnce invocation has completed on the <see cref="InvocationGrid"/> on behalf of the originating <see cref="GridClient"/>.
        /// </summary>
        InvokeCompleted = 14,

        /// <summary>
        /// Object retrieved from Grid is stale. The IsStale parameter when available.
        /// </summary>
        RetrievedStale = 15,

        /// <summary>
        /// No loaded module handles the posted event's target.
        /// </summary>
        NoSuchLoadedModule = 16
    }
}
