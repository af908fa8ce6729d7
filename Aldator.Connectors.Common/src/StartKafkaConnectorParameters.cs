namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Parameters for starting a Kafka messaging connector with the CLI.
    /// </summary>
    public static class StartKafkaConnectorParameters
    {
        /// <summary>
        /// The Azure connection string.
        /// </summary>
        public static class AzureConnectionString
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Azure Connection String";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The Azure connection string used to set the Kafka connector grids bootstrap.servers and security.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "az_connection_string";
        }

        /// <summary>
        /// The list of MSG module or Digital Twin model names and the consumer topic name matching them.
        /// </summary>
        public static class ConsumeTopicsFile
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Consume Topics";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "Comma-separated list of MSG module or Digital Twin model names and consumer topics in the order: moduleName,topic. One module/model name and consumer topic pair per line.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "configuration";
        }

        /// <summary>
        /// The list of Digital Twin model names and the producer, or send-to-datasource, topic name matching them.
        /// </summary>
        public static class DataSourceTopicsFile
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "DataSource Topics";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "Comma-separated list of DigitalTwin model names and producer topics in the order: moduleName,topic. One module name and send-to-datasource topic pair per line.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "configuration";
        }

        /// <summary>
        /// The custom filter implementation.
        /// </summary>
        public static class KafkaMessageFilterFile
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Kafka Message Filter";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "This is a zip archive storing the JAR containing the ConsumerRecordFilter implementation (and any necessary dependencies) for filtering messages from a Kafka broker.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "kafka-msg-filter";
        }

        /// <summary>
        /// The connect properties file to use when establishing a Kafka connection with OnPrem broker.
        /// </summary>
        public static class OnPremKafkaConnectProperties
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "On-premises Kafka connect properties";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The properties file required for a Kafka Consumer and Kafka producer to connect to an on-premises Kafka cluster. This file should include the 'bootstrap.servers' property. If this file contains key/value serializer/deserializers they will be internally overwritten to use ByteArraySerializer/ByteArrayDeserializer.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "kafka-props";
        }
    }
}
