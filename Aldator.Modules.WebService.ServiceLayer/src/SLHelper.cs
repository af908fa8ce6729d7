using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aldator.Client;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.GridModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Data.Common;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Aldator.Modules.WebService.ServiceLayer
{
    public static class SLHelper
    {
        public const string AldatorSupport = "AldaTor Software";
        public const string LocalSupport = "your administrator";
        public static string SupportDestination = AldatorSupport;

        /// <summary>
        /// Determines if an exception indicates a communication error between the module and AldaTor StateServer.
        /// </summary>
        /// <param name="e">The exception to check.</param>
        /// <returns><c>true</c> if the specified exception indicates a communication error, <c>false</c> otherwise.</returns>
        public static bool AldaTorUnavailableCatchFilter(this Exception e)
        {
            if (e is null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            // Only catch exceptions related to communication failures. Others (like AldaTorApiException) are programming
            // errors and should result in an HTTP 500 (Internal Server Error) response.
            if (e is IOException ||
                e is System.Net.Sockets.SocketException ||
                e is AldatorServiceUnavailableException ||
                e is ProtocolViolationException)
            {
                return true;
            }

            if (e is AggregateException aggregateException)
            {
                foreach (Exception innerException in aggregateException.Flatten().InnerExceptions)
                {
                    if (AldaTorUnavailableCatchFilter(innerException))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        static readonly JsonSerializer _serializer = new JsonSerializer();

        public static DeploymentType DeploymentType = DeploymentType.Azure;
        public static IdentityServiceProviderType IdentityServiceProvider = IdentityServiceProviderType.AldaTorIdentityService;

        public static DataLayer.GridModels.ModuleInstance JsonDeserializeWithEventInfoHeader(Stream stream)
        {
            /* Read json with following structure:
             * header: 4 bytes for the connector module namespace app ID, 4 bytes for the payload length
             * payload: json describing the module
             */
            var moduleInstance = new DataLayer.GridModels.ModuleInstance();
            using (var binReader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                moduleInstance.SourceNamespaceAppId = binReader.ReadUInt32();
                moduleInstance.PayloadLength = binReader.ReadUInt32();
            }
            using (var streamReader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
            {
                using (var jsonReader = new JsonTextReader(streamReader))
                {
                    moduleInstance.Module = _serializer.Deserialize<JObject>(jsonReader);
                }
            }
            return moduleInstance;
        }

        public static DataLayer.GridModels.ModuleInstance JsonDeserializeWithoutInfoHeader(Stream stream)
        {
            // Read json only: the stream holds the module's json with no event info header.
            var moduleInstance = new DataLayer.GridModels.ModuleInstance();
            using (var streamReader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
            {
                using (var jsonReader = new JsonTextReader(streamReader))
                {
                    moduleInstance.Module = _serializer.Deserialize<JObject>(jsonReader);
                }
            }
            return moduleInstance;
        }

        /// <summary>
        /// Returns the IPv4 address of the first active network adapter that has a default gateway, or null if there is none.
        /// </summary>
        public static IPAddress? GetActiveAdapterWithGateway(ILogger? logger = null)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var properties = adapter.GetIPProperties();
                if (!properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                    continue;

                var address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                    return address.Address;
            }

            logger?.LogWarning("No active network adapter with a gateway was found.");
            return null;
        }

        /// <summary>
        /// Returns the IP address of the database server named in a connection string. A local server (or a SQLite file) gives
        /// this host's adapter address, a host name is resolved through DNS; null if it can't be found.
        /// </summary>
        public static async Task<IPAddress?> GetDatabaseServerIPAsync(string connectionString, ILogger? logger, CancellationToken cancellationToken)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string? host = null;
            foreach (var keyword in new[] { "Host", "Server", "Address", "Addr", "Network Address", "Data Source" })
            {
                if (builder.TryGetValue(keyword, out var value) && !string.IsNullOrWhiteSpace(value?.ToString()))
                {
                    host = value.ToString()!;
                    break;
                }
            }

            // A SQLite data source is a file on this host.
            bool isFile = host != null && (host.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || host.Contains('/'));

            // SQL Server forms: tcp:host,port and host\instance; PostgreSQL may list several hosts.
            host = host?.Split(',', ';')[0].Split('\\')[0].Trim();
            if (host != null && host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
                host = host.Substring(4);

            if (isFile || string.IsNullOrEmpty(host) || host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(host, out var parsed) && IPAddress.IsLoopback(parsed)))
            {
                return GetActiveAdapterWithGateway(logger);
            }

            if (IPAddress.TryParse(host, out var address))
                return address;

            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
                return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            }
            catch (SocketException ex)
            {
                logger?.LogWarning(ex, "The database server '{Host}' could not be resolved.", host);
                return null;
            }
        }

        public static void JsonSerializeWithEventInfoHeader(DataLayer.GridModels.ModuleInstance obj, Stream stream)
        {
            /* Write json with following structure:
             * header: 4 bytes for the connector module namespace app ID, 4 bytes for the payload length
             * payload: json describing the module
             */
            string moduleJson = obj.Module.ToString(Formatting.None);
            byte[] moduleBytes = Encoding.UTF8.GetBytes(moduleJson);

            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(obj.SourceNamespaceAppId);
                writer.Write(moduleBytes.Length);
                writer.Write(moduleBytes); // header done, write the actual payload
            }
        }

        public static DeploymentType GetDeploymentType(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            var sDeploymentType = configuration["DeploymentType"];

            if (string.IsNullOrEmpty(sDeploymentType))
            {
                DeploymentType = DeploymentType.Azure;
                return DeploymentType;
            }

            if (sDeploymentType.Equals("OnPrem", StringComparison.OrdinalIgnoreCase))
            {
                DeploymentType = DeploymentType.OnPrem;
            }
            else
            {
                DeploymentType = DeploymentType.Azure;
            }

            return DeploymentType;
        }

        public static IdentityServiceProviderType GetIdentityServiceProviderType(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            var sIdentityServiceProvider = configuration["IdentityProvider"];

            if (string.IsNullOrEmpty(sIdentityServiceProvider))
            {
                IdentityServiceProvider = IdentityServiceProviderType.AldaTorIdentityService;   // default to Aldator identity service if not specified
                return IdentityServiceProvider;
            }

            switch(sIdentityServiceProvider)
            {
                case "AldaTorIdentityService":
                    IdentityServiceProvider = IdentityServiceProviderType.AldaTorIdentityService;
                    break;
                case "AzureB2C":
                    IdentityServiceProvider = IdentityServiceProviderType.AzureB2C;
                    break;
                case "IdentityServer":
                    IdentityServiceProvider = IdentityServiceProviderType.IdentityServer;
                    break;
                default:
                    IdentityServiceProvider = IdentityServiceProviderType.Unspecified;
                    break;
            }

            return IdentityServiceProvider;
        }

        // given the contents of an input file that contains communication topic info, parse the file and load a 
        // dictionary (returned) that maps communication topics to GUIDs. The input file provided low-level topic information
        // that the module will use for actual communication, while the output has GUID communication topic mappings that can
        // be used by NST to load/save communication topic pairs.
        public static Dictionary<string, string> ParseModuleTopicsFile(string topics)
        {
            Dictionary<string, string> topicPairs = new Dictionary<string, string>();
            var schemaLines = topics.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            foreach (var line in schemaLines)
            {
                String[] schemaLineParts = line.Split(',');
                if (schemaLineParts.Length == 2)
                {
                    topicPairs.Add(schemaLineParts[0].Trim(), schemaLineParts[1].Trim());
                }
            }

            return topicPairs;
        }

        // Create Kafka connector endpoint properties for connectiong to Azure
        public static Dictionary<string, object> CreateAzureKafkaProperties(string azureConnectionString)
        {

            const string prefix = "Endpoint=sb://";
            const string stringDotNet = ".net";

            int prefixIndex = azureConnectionString.IndexOf(prefix) + prefix.Length;
            int toRemove = azureConnectionString.IndexOf(stringDotNet) + stringDotNet.Length;

            string boostrapServers = azureConnectionString.Substring(prefixIndex, toRemove - prefixIndex);

            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties.Add("bootstrap.servers", boostrapServers);
            properties.Add("key.serializer", "org.apache.kafka.common.serialization.ByteArraySerializer");
            properties.Add("key.deserializer", "org.apache.kafka.common.serialization.ByteArrayDeserializer");
            properties.Add("value.serializer", "org.apache.kafka.common.serialization.ByteArraySerializer");
            properties.Add("value.deserializer", "org.apache.kafka.common.serialization.ByteArrayDeserializer");
            properties.Add("group.id", "AldatorKafkaEndpoint");
            properties.Add("security.protocol", "SASL_SSL");
            properties.Add("sasl.mechanism", "PLAIN");
            properties.Add("sasl.jaas.config", string.Format("org.apache.kafka.common.security.plain.PlainLoginModule required username=\"$ConnectionString\" password=\"{0}\";", azureConnectionString));
            properties.Add("jaas.config", CreateAzureJaasConfigFile(azureConnectionString));

            return new Dictionary<string, object>();
        }

        private static string CreateAzureJaasConfigFile(string azureConnectionString)
        {
            StringBuilder azureJaaSConfig = new StringBuilder("KafkaClient {\n    org.apache.kafka.common.security.plain.PlainLoginModule required\n\tusername=\"$ConnectionString\" \n\tpassword=\"");
            azureJaaSConfig.Append(azureConnectionString);
            azureJaaSConfig.Append("\";\n};");
            return azureJaaSConfig.ToString();
        }

        public static Dictionary<string, object> ParseJavaProperties(string input)
        {
            var properties = new Dictionary<string, object>();

            var lines = input.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();

                if (string.IsNullOrEmpty(line) || line.StartsWith("#") || line.StartsWith("!"))
                    continue;

                int idx = line.IndexOf('=');
                if (idx < 0) idx = line.IndexOf(':');
                if (idx < 0) continue;

                string key = line.Substring(0, idx).Trim();
                string rawValue = line.Substring(idx + 1).Trim();

                // Attempt conversion
                object val = TryParseValue(rawValue);
                properties[key] = val;
            }

            return properties;
        }

        private static object TryParseValue(string value)
        {
            if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out int i))
            {
                return i;
            }
            if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            if (bool.TryParse(value, out bool b))
            {
                return b;
            }
            // else default to string
            return value;
        }
    }
}
