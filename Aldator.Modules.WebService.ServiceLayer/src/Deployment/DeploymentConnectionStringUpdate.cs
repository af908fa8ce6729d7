/*
 * Holds a list of IP addresses and a single port number, with no logic of its own.
 */
using System.Collections.Generic;

namespace Aldator.Modules.WebService.ServiceLayer.Deployment
{
    public class DeploymentConnectionStringUpdate
    {
        public List<string> IpAddresses { get; set; }
        public int Port { get; set; }
    }
}
