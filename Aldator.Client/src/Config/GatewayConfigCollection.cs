using System.Collections.Generic;
using System.Linq;

namespace Aldator.Client.Config
{
    /// <summary>
    /// The bootstrap gateways of a connection.
    /// </summary>
    internal class GatewayConfigCollection : List<GatewayConfig>
    {
        /// <summary>
        /// The first gateway with the given host, or null.
        /// </summary>
        public GatewayConfig this[string host] => this.FirstOrDefault(gw => gw.Host == host);
    }
}
