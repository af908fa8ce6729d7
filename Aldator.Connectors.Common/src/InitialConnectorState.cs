namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Specifies the initial state of a message connector when started.
    /// </summary>
    public enum InitialConnectorState
    {
        /// <summary>
        /// The connector is initially enabled (will forward messages downstream).
        /// </summary>
        Enabled,
        /// <summary>
        /// The connector is initially disabled (will not forward messages downstream).
        /// </summary>
        Disabled
    }
}
