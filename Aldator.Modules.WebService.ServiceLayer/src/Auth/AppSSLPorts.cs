/*
 * Reads the HTTPS port of two named Kestrel endpoints from configuration into static properties.
 * Initialize must run before ACPort or DTPort are read, or they stay 0. A missing or unparsable
 * URL throws InvalidOperationException at startup.
 */
using Microsoft.Extensions.Configuration;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public static class AppSSLPorts
    {
        public static int ACPort { get; private set; }
        public static int DTPort { get; private set; }

        public static void Initialize(IConfiguration configuration)
        {
            ACPort = GetPortFromKestrelEndpoint(configuration, "HttpsAC");
            DTPort = GetPortFromKestrelEndpoint(configuration, "HttpsDT");
        }

        private static int GetPortFromKestrelEndpoint(IConfiguration configuration, string endpointName)
        {
            string? url = configuration[$"Kestrel:Endpoints:{endpointName}:Url"];
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException(
                    $"Missing Kestrel endpoint URL: Kestrel:Endpoints:{endpointName}:Url");

            int separatorIndex = url.LastIndexOf(':');
            // A colon as the final character would leave empty port text, so it is rejected here.
            if (separatorIndex < 0 || separatorIndex == url.Length - 1)
                throw new InvalidOperationException(
                    $"Could not parse port from Kestrel endpoint URL '{url}'.");

            if (!int.TryParse(url[(separatorIndex + 1)..], out int port))
                throw new InvalidOperationException(
                    $"Could not parse port from Kestrel endpoint URL '{url}'.");

            return port;
        }
    }
}
