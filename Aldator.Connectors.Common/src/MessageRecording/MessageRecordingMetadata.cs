using System;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Connectors.Common.MessageRecording
{
    public class MessageRecordingMetadata
    {
        [Required]
        public string Id { get; set; }

        public string Name { get; set; }  


        [Required]
        public DateTimeOffset StartTime { get; set; }

        /// <summary>
        /// Duration is required to stop the recording automatically in case of external provider.
        /// When user explicitly stop the recording, Duration property will not be used.
        /// </summary>
        public int Duration { get; set; }

        public TimeIntervalUnit TimeUnit { get; set; }

        public DateTimeOffset? StopTime { get; set; }

        [Required]
        public MessageRecordingStatus Status { get; set; }

        public DateTimeOffset? ExportTime { get; set; }

        public string PersistenceProvider { get; set; }

        public int MaxRecordingSize { get; set; }
    }
}
