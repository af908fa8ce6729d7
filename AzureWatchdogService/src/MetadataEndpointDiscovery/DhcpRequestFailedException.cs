/*
 * An exception that carries only a message, raised when a DHCP request fails.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using Newtonsoft.Json;
using Serilog;


namespace AzureWatchdogService.MetadataEndpointDiscovery
{
    public class DhcpRequestFailedException : Exception
    {
        public DhcpRequestFailedException(string msg) : base(msg)
        {
        }
    }

}
