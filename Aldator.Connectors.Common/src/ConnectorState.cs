namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Specifies the state of a message connector.
    /// </summary>
    public enum ConnectorState
    {
        /// <summary>
        /// The connector is disabled (does not forward messages downstream).
        /// </summary>
        Disabled,
        /// <summary>
        /// The connector is enabled (forwards messages downstream).
        /// </summary>
        Enabled
    }
}
