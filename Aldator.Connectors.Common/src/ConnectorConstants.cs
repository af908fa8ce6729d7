using System;

namespace Aldator.Connectors.Common
{
    public class ConnectorConstants
    {
        public static string ConnectorMetadataNamespace = "__Connector_Metadata";

        public static readonly Guid PersistedMessagesSMIObjectKey = Guid.Parse("{9AA790E6-3A39-4A22-B115-90C2A7645045}");

        public static readonly string ConnectorStatsNamespace = "__aldator_connection_statistics";

        public static string ConnectorHostStatsNamespace = "__aldator_connector_hoststats_{0}";

        public const int AZURE_IOT_CONN_MIN_ALLOWED_BATCH_SIZE_UPPER_LIMIT = 10;
        public const int AZURE_IOT_CONN_MAX_ALLOWED_BATCH_SIZE_UPPER_LIMIT = 1000;

        public const string DefaultTargetEventNamespace = "__aldator_default";

        //The namespace used for recording control and reporting, which hold instances of MessageRecordingStateControl
        public const string MessageRecordingControlNamespace = "__aldator_msg_recording_control";

        //The namespace used for recordings, which hold instances of MessageRecordingEntry
        public const string MessageRecordingsNamespace = "__aldator_msg_recordings";

        //The default key name for the Recording control instance
        public const string MessageRecordingObjectKey = "DT_msg_recording";

        // Namespace name for a persisted recording in IMDG
        public const string PersistedMessageRecordingsNamespace = "__aldator_persisted_msg_recordings";

        // SMI op ID used to request SMI calls to persistent stores
        public const string PersistedMessageRecordingServiceSMIOpId = "persisted_msgs_smi_call";

        public const string PersistedMessageRecordingControlNamespace = "__aldator_msg_rec_persisted_ctl";

        public const int PersistedMessageRecordingObjectTimeoutSecs = 200;


        public const string KafkaMessageFilterDependencyCacheName = "__kafka_dependency_files";
    }
}
