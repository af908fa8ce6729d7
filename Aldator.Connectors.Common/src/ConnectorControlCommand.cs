namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Specifies the commands that can be used to control message connectors (including data exporters).
    /// </summary>
    public enum ConnectorControlCommand
    {
        /// <summary>
        /// Starts a connector task with no change to the connector enabled state.
        /// </summary>
        Start = 1,
        /// <summary>
        /// Starts a connector task with the connector state set to enabled (forwarding messages/data).
        /// </summary>
        StartAsEnabled = 2,
        /// <summary>
        /// Starts a connector task with the connector state set to disabled (no forwarding of messages/data).
        /// </summary>
        StartAsDisabled = 3,
        /// <summary>
        /// Stops a running connector task.
        /// </summary>
        Stop = 4,
        /// <summary>
        /// Enables a running connector task (i.e., forwarding of messages/data).
        /// </summary>
        Enable = 5,
        /// <summary>
        /// Disables a running connector task (i.e., no forwarding of messages/data).
        /// </summary>
        Disable = 6
    }
}
