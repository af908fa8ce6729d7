/*
 * Connector metadata for message recording that sets the type to MessageRecording on construction
 * and adds a recording duration and a size limit.
 */
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common.MessageRecording
{
    public class MessageRecordingConnectorMetadata : ConnectorMetadata
    {
        
        [JsonConstructor]
        public MessageRecordingConnectorMetadata(string Id, ConnectorState connectorState) : base(Id, ConnectionType.MessageRecording, connectorState)
        {
            this.ConnectorType = ConnectionType.MessageRecording;
        }
        
        public int RecordingDurationSeconds { get; set; }

        public int MaxRecordingSize { get; set; }
    }
}
