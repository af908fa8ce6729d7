/*
 * Startup settings for an Azure IoT Hub connector, carried as JSON through System.Text.Json under
 * the camel-case names given on each property.
 */
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common
{
    public class AzureIoTHubConnectorStartupObject
    {
        /// <summary>
        /// The public parameterless constructor lets System.Text.Json create the object and then
        /// fill its settable properties.
        /// </summary>
        public AzureIoTHubConnectorStartupObject()
        {
        }

        [JsonPropertyName("eventHubName")] public string EventHubName { get; set; }

        [JsonPropertyName("eventHubEventsEndpoint")]
        public string EventHubEventsEndpoint { get; set; }

        [JsonPropertyName("eventHubConnectionString")]
        public string EventHubConnectionString { get; set; }

        [JsonPropertyName("storageConnectionString")]
        public string StorageConnectionString { get; set; }

        [JsonPropertyName("consumerGroupName")]
        public string ConsumerGroupName { get; set; }

        [JsonPropertyName("maxBatchSize")] public int MaxBatchSize { get; set; }
    }
}
