namespace Aldator.Client
{
    /// <summary>
    /// The expiration mode associated with a client cached object.
    /// </summary>
    public enum ExpirationType
    {
        /// <summary>
        /// Object is being expired due to a timeout of the cached object policy in the <see cref="GridClient"/>
        /// </summary>
        Timeout = 0,

        /// <summary>
        /// Object is being evicted due to lack of available space in the <see cref="GridClient"/> cache.
        /// </summary>
        LowMemory = 1,

        /// <summary>
        /// Object is being expired because its dependency was removed from the <see cref="GridClient"/> cache
        /// </summary>
        Dependency = 2
    }
}
