namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Defines how a logical data object is locked while an API call is processed.
    /// </summary>
    public enum ApiProcessorLockingMode
    {
        /// <summary>
        /// The object is not locked during the API call.
        /// </summary>
        None = 0,

        /// <summary>
        /// The object is exclusively locked during the API call.
        /// </summary>
        ExclusiveLock = 1
    }
}
