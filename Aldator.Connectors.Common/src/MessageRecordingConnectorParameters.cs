namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Parameters for starting a message recording connector with CLI.
    /// </summary>
    public static class MessageRecordingConnectorParameters
    {
        /// <summary>
        /// Message Recording connector maximum recording storage size
        /// </summary>
        public static class MaxRecordingSize
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Max Recording Size (MB)";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The maximum size of a message recording in megabytes. If left blank, the default size is 1024 MB.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "rec_max_size";
        }

        /// <summary>
        /// duration of recording
        /// </summary>
        public static class RecordingDuration
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Recording Duration (sec)";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The duration of a digital twin message recording session (in seconds)";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "rec_duration";
        }

        /// <summary>
        /// recording time unit
        /// </summary>
        public static class RecordingDurationTimeUnit
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Duration Time Unit";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The time unit that corresponds to the specified duration of a new digital twin message recording session";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "rec_time_unit";
        }

        /// <summary>
        /// Recording Id
        /// </summary>
        public static class RecordingId
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Recording Id";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The unique Message Recording identifier. It is a string version of the recording's starting date and time in format: yyyy-mm-ddThh-mm-ss.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "rec_id";
        }

        /// <summary>
        /// Recoding name
        /// </summary>
        public static class RecordingName
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Recording Name";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The name of a digital twin message recording session. If left blank, the connection name is used as a recording name.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "rec_name";
        }

        /// <summary>
        /// Recording start time
        /// </summary>
        public static class RecordingStartTime
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "Recording Start Time";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The message recording start time in Unix time seconds.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "rec_start_time";
        }
    }
}
