namespace Aldator.Client
{
    /// <summary>
    /// Policy governing the ability of a GridMap to be a pull-through source for remote caches.
    /// </summary>
    public enum GeoServerPullPolicy : byte
    {
        /// <summary>
        /// Remote sites cannot pull from us, that is, polling and notify requests are ignored.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Polling and notify requests are honored.
        /// </summary>
        AllowRemoteAccess = 1
    }
}
