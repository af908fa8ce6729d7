namespace Aldator.Client
{
    /// <summary>
    /// Represents a bootstrap gateway used when new client connections are established.
    /// </summary>
    /// <seealso cref="BootstrapGatewayProvider" />
    public class BootstrapGateway
    {
        /// <summary>
        /// Gets or sets the host.
        /// </summary>
        /// <value>
        /// The host.
        /// </value>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the management port.
        /// </summary>
        /// <value>
        /// The management port.
        /// </value>
        public ushort ManagementPort { get; set; }

        /// <summary>
        /// Gets or sets the server port.
        /// </summary>
        /// <value>
        /// The server port.
        /// </value>
        public ushort ServerPort { get; set; }

        /// <summary>
        /// Gets or sets the secure management port.
        /// </summary>
        /// <value>
        /// The secure management port.
        /// </value>
        public ushort SecureManagementPort { get; set; }

        /// <summary>
        /// Gets or sets the secure server port.
        /// </summary>
        /// <value>
        /// The secure server port.
        /// </value>
        public ushort SecureServerPort { get; set; }
    }
}
