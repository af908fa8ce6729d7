using System.Text.Json.Serialization;

namespace Aldator.Modules.AzureIoTConnector.Client;

///<summary>
/// Configuration of Azure IoT client and mapping configuration to send it to Ig
///</summary>
public sealed class EventListenerConfigurationParameter
{
    /// <summary>
    /// Connector ID (FRIENDLY NAME)
    /// </summary>
    [JsonPropertyName("connectorId")]
    public string? ConnectorId { get; set; }

    /// <summary>
    /// Event Hub name associated with the Azure IoT Hub
    /// </summary>
    [JsonPropertyName("eventHubName")]
    public string? EventHubName { get; set; }

    /// <summary>
    /// Event hubs events endpoint
    /// </summary>
    [JsonPropertyName("eventHubEventsEndpoint")]
    public string? EventHubEventsEndpoint {get; set;}

    /// <summary>
    /// Azure IoT Hub connection string
    /// </summary>
    [JsonPropertyName("eventHubConnectionString")]
    public string? EventHubConnectionString { get; set; }

    /// <summary>
    /// Azure IoT Hub storage connection string
    /// </summary>
    [JsonPropertyName("storageConnectionString")]
    public string? StorageConnectionString { get; set; }

    /// <summary>
    /// AzureIoT hub consumer group name
    /// </summary>
    [JsonPropertyName("consumerGroupName")]
    public string? ConsumerGroupName { get; set; }

    /// <summary>
    /// Namespace to store generated AldaTor objects.
    /// </summary>
    public string? SourceNamespace { get; set; }

    /// <summary>
    /// Max batch size of event
    /// </summary>
    [JsonPropertyName("maxBatchSize")]
    public int MaxBatchSize {get; set;}
}
