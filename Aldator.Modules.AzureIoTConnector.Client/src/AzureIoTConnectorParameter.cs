using System.Text.Json.Serialization;
using System.Runtime.Serialization;

namespace Aldator.Modules.AzureIoTConnector.Client;

/// <summary>
/// Commands used to signal Azure IoT Connector.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AzureIoTConnectorCommand
{
    /// <summary>
    /// Used to signal the Azure IoT Hub connector to start.
    /// </summary>
    [EnumMember(Value = "Start")]
    Start,

    /// <summary>
    /// Used to signal the Azure IoT Hub connector to enable state.
    /// </summary>
    [EnumMember(Value = "Enable")]
    Enable,

    /// <summary>
    /// Used to signal the Azure IoT Hub connector to disable state.
    /// </summary>
    [EnumMember(Value = "Disable")]
    Disable,

    /// <summary>
    /// Used to signal the Azure IoT Hub connector to trigger stats collection event
    /// </summary>
    [EnumMember(Value = "TriggerStatsCollection")]
    TriggerStatsCollection
}

/// <summary>
/// AzureIoTHubConnector module parameter.
/// </summary>
public class AzureIoTConnectorParameter
{
    /// <summary>
    /// A unique ID corresponding to the Azure IoT Hub command to execute.
    /// </summary>
    [JsonPropertyName("commandId")]
    public AzureIoTConnectorCommand CommandId { get; set; }

    /// <summary>
    /// An optional parameter for the command.
    /// </summary>
    [JsonPropertyName("commandParameter")]
    public object? CommandParameter { get; set; }
}
