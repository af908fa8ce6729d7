/*
 * A JSON message kept for the Messaging REST service: the instance ID, the message and its time.
 * MessageSender stores it as the text of a ServerLogMessage; DeserializeMessages reads a list of those back.
 */
using System.Text.Json;

namespace Aldator.Modules.Common;

public class DataSourceMessage
{
    public string InstanceId { get; set; }
    public JsonDocument Payload { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.MinValue;

    public string ToJson() => CamelCaseJsonSerialization.Serialize(this);

    public static IEnumerable<DataSourceMessage> DeserializeMessages(byte[] serverResult)
    {
        var messages = new List<DataSourceMessage>();
        foreach (ServerLogMessage slogMsg in ServerLogMessage.DeserializeMessages(new MemoryStream(serverResult)))
        {
            if (!string.IsNullOrEmpty(slogMsg.Text))
            {
                DataSourceMessage message = CamelCaseJsonSerialization.Deserialize<DataSourceMessage>(slogMsg.Text);
                message.Timestamp = slogMsg.Timestamp;
                messages.Add(message);
            }
        }
        return messages;
    }
}
