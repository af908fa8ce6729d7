namespace Aldator.Client
{
    /// <summary>
    /// Policy governing how a local GetWithAutoRefresh() call is to read data from a remote source.
    /// <dl>
    /// <dt>NoAutoRefresh</dt>
    /// <dd>No auto refresh; local is state, period.</dd>
    ///
    /// <dt>Poll</dt>
    /// <dd>Polls the remote sources at a random interval.</dd>
    ///
    /// <dt>Notify</dt>
    /// <dd>Actively listens to notifications from remote sources.  Consumes a server resource, so do not enable notify
    /// mode unless the object will truly be read more often than its written at a site.</dd>
    /// </dl>
    /// </summary>
    public enum GeoServerCoherencyPolicy : byte
    {
        /// <summary>
        /// No auto refresh support.
        /// </summary>
        NoAutoRefresh = 0,

        /// <summary>
        /// Poll remote Grid for updates.
        /// </summary>
        Poll = 1,

        /// <summary>
        /// Receive notifications from remote Grid.
        /// </summary>
        Notify = 2
    }
}
