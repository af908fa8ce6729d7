using System;

namespace Aldator.Client.Config
{
    /// <summary>
    /// A gateway to bootstrap a connection from.
    /// </summary>
    internal class GatewayConfig
    {
        public string Host { get; set; }

        public ushort Port { get; set; }

        /// <summary>
        /// The gateway of the service on this host (localhost or 127.0.0.1), reached over the
        /// loopback address.
        /// </summary>
        public bool IsLocal => string.Equals(Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Host, "127.0.0.1", StringComparison.Ordinal);

        /// <summary>
        /// Name the gateway's certificate must carry on secure connections; empty means the
        /// connection-wide name.
        /// </summary>
        public string CertificateCommonName { get; set; }
    }
}
