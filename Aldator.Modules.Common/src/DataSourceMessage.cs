/*
 * A JSON message kept for the Messaging REST service: the instance ID, the message and its time.
 * MessageSender stores it as the text of a ServerLogMessage.
 */
using System.Text.Json;

namespace Aldator.Modules.Common;

public class DataSourceMessage
{
    public string InstanceId { get; set; }
    public JsonDocument Payload { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.MinValue;

    public string ToJson() => CamelCaseJsonSerialization.Serialize(this);
}
