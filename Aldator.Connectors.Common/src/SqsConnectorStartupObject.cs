/*
 * Immutable startup settings for an Amazon SQS connector, including its access and secret keys,
 * carried as UTF-8 JSON bytes through ToBytes and FromBytes. The constructor is the only way to
 * set the get-only properties. It is also the constructor System.Text.Json calls when reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common
{
    public class SqsConnectorStartupObject
    {
        [JsonPropertyName("connectorName")] public string ConnectorName { get; }

        [JsonPropertyName("connectionType")] public int ConnectionType { get; }

        [JsonPropertyName("awsAccessKey")] public string AwsAccessKey { get; }

        [JsonPropertyName("awsSecretKey")] public string AwsSecretKey { get; }

        [JsonPropertyName("awsQueueRegion")] public string AwsQueueRegion { get; }

        [JsonPropertyName("awsQueueUrl")] public string AwsQueueUrl { get; }

        /// <summary>
        /// All six parameters are required, and each name must match its property name, ignoring
        /// case, for FromBytes to bind it.
        /// </summary>
        public SqsConnectorStartupObject(string connectorName, int connectionType, string awsAccessKey,
            string awsSecretKey, string awsQueueRegion, string awsQueueUrl)
        {
            this.ConnectorName = connectorName;
            this.ConnectionType = connectionType;
            this.AwsAccessKey = awsAccessKey;
            this.AwsSecretKey = awsSecretKey;
            this.AwsQueueRegion = awsQueueRegion;
            this.AwsQueueUrl = awsQueueUrl;
        }

        public static byte[] ToBytes(SqsConnectorStartupObject sqsConnectorStartupObject)
        {
            return JsonSerializer.SerializeToUtf8Bytes(sqsConnectorStartupObject);
        }

        public static SqsConnectorStartupObject FromBytes(byte[] serializedStartupObject)
        {
            // Fields missing from the JSON reach the constructor as null, or as 0 for
            // connectionType.
            return JsonSerializer.Deserialize<SqsConnectorStartupObject>(serializedStartupObject);
        }
    }
}
