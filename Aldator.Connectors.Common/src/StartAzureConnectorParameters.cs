namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Parameters for starting an Azure messaging connector with the CLI.
    /// </summary>
    public static class StartAzureConnectorParameters
    {
        /// <summary>
        /// Azure Event Hub consumer group name.
        /// </summary>
        public static class ConsumerGroupName
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Consumer Group Name";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The name of the optional consumer group within Azure Event Hub to use for receiving events";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "consumer_group_name";
        }

        /// <summary>
        /// Azure Event Hub Connection String.
        /// </summary>
        public static class EventHubConnectionString
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Event Hub Connection String";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "Connection string for connecting to Azure Event Hub";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "eh_connection_string";
        }

        /// <summary>
        /// Event Hub native endpoint.
        /// </summary>
        public static class EventHubEventsEndpoint
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Event Hub Events Endpoint";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "Event Hub connection string in form of an Event Hub compatible endpoint";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "eh_events_endpoint";
        }

        /// <summary>
        /// Azure Event Hub name.
        /// </summary>
        public static class EventHubName
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Event Hub Name";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The name of the Azure Event Hub";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "eh_name";
        }

        /// <summary>
        /// Event Hub max size of batch size in message count
        /// </summary>
        public static class MaxBatchSize
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Maximum Batch Size";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The maximum number of events (messages) that can be processed at once as one dataset";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "max_batch_size";
        }


        /// <summary>
        /// Aldator Grid Connection String.
        /// </summary>
        public static class AldatorGridConnectionString
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "String containing parameters for connecting to AldaTor data grid for logging purposes";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "aldator_connecting_string";
        }

        /// <summary>
        /// Azure Storage Connection String.
        /// </summary>
        public static class StorageConnectionString
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Storage Connection String";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "Connection string for connecting to the Azure Storage account used by Azure IoT Hub for leasing and check-pointing";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "storage_connection_string";
        }
    }
}
