namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Parameters for message recording player.
    /// </summary>
    public static class MessageRecordingPlayerParameters
    {
        /// <summary>
        /// Player command action.
        /// </summary>
        public static class CommandActionId
        {
            /// <summary>
            /// Command action name
            /// </summary>
            public const string DisplayName = "Command Id";
            /// <summary>
            /// Command action description
            /// </summary>
            public const string Description = "The message player command action (start/stop/pause/resume/persist/stage)";
            /// <summary>
            /// Command option name
            /// </summary>
            public const string CliOptionName = "cmd";
        }

        /// <summary>
        /// Player command action specific parameter.
        /// </summary>
        public static class CommandActionParameter
        {
            /// <summary>
            /// Command action name
            /// </summary>
            public const string DisplayName = "Command Action Parameter";
            /// <summary>
            /// Command action description
            /// </summary>
            public const string Description = "The command action specific optional parameter.";
            /// <summary>
            /// Command option name
            /// </summary>
            public const string CliOptionName = "param";
        }

        /// <summary>
        /// Message Recording Id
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
            public const string Description = "The unique identifier of a message recording session to replay";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "rec_id";
        }
    }
}
