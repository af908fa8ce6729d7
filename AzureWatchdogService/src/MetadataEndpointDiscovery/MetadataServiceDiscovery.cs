using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace AzureWatchdogService.MetadataEndpointDiscovery
{
    /// <summary>
    /// MetadataServiceDiscovery - finds the Azure metadata service address that DHCP hands out as option 245
    /// </summary>
    public static class MetadataServiceDiscovery
    {
        // dhclient (Debian, Red Hat) and systemd-networkd keep their leases here
        private static readonly string[] _leaseFolders = { "/var/lib/dhcp", "/var/lib/dhclient", "/run/systemd/netif/leases" };

        /// <summary>
        /// GetDhcpAddress - read option 245 from this machine's DHCP leases (no network request)
        /// </summary>
        /// <returns>The address, or null when no lease holds option 245</returns>
        public static IPAddress GetDhcpAddress()
        {
            string[] leases = _leaseFolders.Where(Directory.Exists).SelectMany(Directory.GetFiles).ToArray();
            if (leases.Length == 0)
            {
                throw new DhcpRequestFailedException("No DHCP lease found on this machine.");
            }

            foreach (string lease in leases)
            {
                // dhclient: "option unknown-245 a8:3f:81:10;", networkd: "OPTION_245=A83F8110"; the last lease is the latest
                Match m = Regex.Matches(File.ReadAllText(lease), @"(?:unknown-245 |OPTION_245=)([0-9a-fA-F:]+)").LastOrDefault();
                if (m != null)
                {
                    string hex = m.Groups[1].Value;
                    return new IPAddress(hex.Contains(':') ? hex.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray() : Convert.FromHexString(hex));
                }
            }
            return null;
        }
    }
}
