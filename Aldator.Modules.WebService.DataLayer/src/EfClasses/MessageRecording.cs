/*
 * Tracks a message recording: its identifier, its start, a duration in a chosen time unit,
 * optional stop and export times, a status, persistence provider data and a maximum size.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Aldator.Connectors.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class MessageRecording
    {
        /// <summary>
        /// Primary key by convention; RecordingId is a separate required string identifier.
        /// </summary>
        [Required]
        [DataMember(Name = "id")]
        public int Id { get; set; }
        [Required]
        [DataMember(Name = "recordingId")]
        public string RecordingId { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [Required]
        [DataMember(Name = "startTime")]
        public DateTimeOffset StartTime { get; set; }
        [DataMember(Name = "duration")]
        public int Duration { get; set; }
        [DataMember(Name = "timeUnit")]
        public TimeIntervalUnit TimeUnit { get; set; }
        [DataMember(Name = "stopTime")]
        public DateTimeOffset? StopTime { get; set; }
        /// <summary>
        /// Qualified with global:: because inside this namespace the bare name MessageRecording
        /// resolves to this class, not to the Connectors.Common type that holds the status enum.
        /// </summary>
        [Required]
        [DataMember(Name = "status")]
        public global::Aldator.Connectors.Common.MessageRecording.MessageRecordingStatus Status { get; set; }
        [DataMember(Name = "exportTime")]
        public DateTimeOffset? ExportTime { get; set; }
        [DataMember(Name = "persistenceProvider")]
        public string PersistenceProviderData { get; set; }
        [DataMember(Name = "maxRecordingSize")]
        public int MaxRecordingSize { get; set; }
    }
}
