/*
 * Immutable startup settings for a Kafka connector, passed around as UTF-8 JSON bytes through
 * ToBytes and rebuilt by FromBytes. The get-only properties can be set only through the
 * constructor. System.Text.Json calls that constructor when reading because it is the single
 * public constructor.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common
{
    public class KafkaConnectorStartupObject
    {
        [JsonPropertyName("connectorName")] public string ConnectorName { get; }

        [JsonPropertyName("connectionType")] public int ConnectionType { get; }

        /// <summary>
        /// The values are dynamic, so after FromBytes they arrive as JsonElement instances rather
        /// than as strings or numbers.
        /// </summary>
        [JsonPropertyName("kafkaProperties")] public Dictionary<string, dynamic> KafkaProperties { get; }

        [JsonPropertyName("moduleNameToConsumeTopicMap")]
        public Dictionary<string, string> ModuleNameToConsumeTopicMap { get; }

        [JsonPropertyName("moduleNameToSourceTopicMap")]
        public Dictionary<string, string> ModuleNameToSourceTopicMap { get; }

        [JsonPropertyName("messageFilterDependencyKeys")]
        public List<string> MessageFilterDependencyKeys { get; }

        /// <summary>
        /// The last two parameters default to null and are written as null when omitted. Each
        /// parameter name must match its property name, ignoring case, for FromBytes to bind it.
        /// </summary>
        public KafkaConnectorStartupObject(string connectorName, int connectionType,
            Dictionary<string, dynamic> kafkaProperties, Dictionary<string, string> moduleNameToConsumeTopicMap,
            Dictionary<string, string> moduleNameToSourceTopicMap = null,
            List<string> messageFilterDependencyKeys = null)
        {
            this.ConnectorName = connectorName;
            this.ConnectionType = connectionType;
            this.KafkaProperties = kafkaProperties;
            this.ModuleNameToConsumeTopicMap = moduleNameToConsumeTopicMap;
            this.ModuleNameToSourceTopicMap = moduleNameToSourceTopicMap;
            this.MessageFilterDependencyKeys = messageFilterDependencyKeys;
        }

        public static byte[] ToBytes(KafkaConnectorStartupObject kafkaConnectorStartupObject)
        {
            return JsonSerializer.SerializeToUtf8Bytes(kafkaConnectorStartupObject);
        }

        public static KafkaConnectorStartupObject FromBytes(byte[] serializedStartupObject)
        {
            // A JSON null payload returns null, and optional fields missing from the JSON come
            // back as null.
            return JsonSerializer.Deserialize<KafkaConnectorStartupObject>(serializedStartupObject);
        }
    }
}
