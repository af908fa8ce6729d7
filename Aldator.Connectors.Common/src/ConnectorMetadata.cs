/*
 * Holds a connector's id, type and state, converts it to and from JSON, and applies control
 * commands to its state. ModifyConnectorState changes the object it is given rather than returning
 * a new one. GetConnectorStateAsString gives the display text for the state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common
{
    public class ConnectorMetadata
    {
        /// <summary>
        /// System.Text.Json binds these parameters to the JSON names id, connectorState and
        /// connectorType by case-insensitive name match, so parameter names must stay in line with
        /// the JsonPropertyName attributes.
        /// </summary>
        [JsonConstructor]
        public ConnectorMetadata(string id, ConnectionType connectorType, ConnectorState connectorState)
        {
            Id = id;
            ConnectorState = connectorState;
            ConnectorType = connectorType;
        }

        [JsonPropertyName("id")] public string Id { get; set; }

        [JsonPropertyName("connectorState")] public ConnectorState ConnectorState { get; set; }

        [JsonPropertyName("connectorType")] public ConnectionType ConnectorType { get; set; }

        public string GetConnectorStateAsString()
        {
            // Any state other than Enabled or Disabled reads as "Stopped", including values that
            // ConnectorState does not name.
            switch (ConnectorState)
            {
                case ConnectorState.Enabled:
                    return "Running";
                case ConnectorState.Disabled:
                    return "Disabled";
                default:
                    return "Stopped";
            }
        }

        public static string ToJson(ConnectorMetadata obj)
        {
            // This call serializes as the declared type ConnectorMetadata, so properties added by
            // a subclass such as MessageRecordingConnectorMetadata are not written.
            return JsonSerializer.Serialize(obj);
        }

        public static ConnectorMetadata FromJson(string jsonObject)
        {
            // Throws JsonException on malformed JSON; the JSON literal null returns null.
            return JsonSerializer.Deserialize<ConnectorMetadata>(jsonObject);
        }

        public static void ModifyConnectorState(ConnectorControlCommand eControlCommand, ConnectorMetadata cmObj)
        {
            // Start, Stop and any command not listed leave the state unchanged. A null cmObj
            // throws only for the four commands that set the state.
            switch (eControlCommand)
            {
                case ConnectorControlCommand.StartAsEnabled:
                    cmObj.ConnectorState = ConnectorState.Enabled;
                    break;
                case ConnectorControlCommand.StartAsDisabled:
                    cmObj.ConnectorState = ConnectorState.Disabled;
                    break;
                case ConnectorControlCommand.Enable:
                    cmObj.ConnectorState = ConnectorState.Enabled;
                    break;
                case ConnectorControlCommand.Disable:
                    cmObj.ConnectorState = ConnectorState.Disabled;
                    break;
                case ConnectorControlCommand.Start:
                case ConnectorControlCommand.Stop:
                    break;
            }
        }
    }
}
