/*
 * Two data-contract records for stored message recordings: DBMessageRecording describes one
 * recording session, and DBMessageRecordingEntry holds one captured message that points back to
 * its session through MessageRecordingId. The DataMember names fix the serialized field names.
 * Renaming a C# property leaves the wire format unchanged, but changing a Name string breaks data
 * already written with the old name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Sql.PersistenceProviders.Data
{
    [DataContract]
    public class DBMessageRecording
    {
        [DataMember(Name = "id")]
        [Required]
        public int Id { get; set; }

        [DataMember(Name = "recordingId")]
        [Required]
        public string RecordingId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "startTime")]
        [Required]
        public DateTimeOffset StartTime { get; set; }

        [DataMember(Name = "stopTime")]
        public DateTimeOffset? StopTime { get; set; }

        [DataMember(Name = "exportTime")]
        public DateTimeOffset? ExportTime { get; set; }

        /// <summary>
        /// This property is not marked Required, and as an int it reads 0 when no value was set.
        /// </summary>
        [DataMember(Name = "maxRecordingSize")]
        public int MaxRecordingSize { get; set; }
    }

    [DataContract]
    public class DBMessageRecordingEntry
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// This is an int, matching DBMessageRecording.Id rather than the string RecordingId.
        /// </summary>
        [DataMember(Name = "messageRecordingId")]
        [Required]
        public int MessageRecordingId { get; set; }

        [DataMember(Name = "twinId")]
        [Required]
        public string TwinId { get; set; }

        [DataMember(Name = "model")]
        [Required]
        public string ModelName { get; set; }

        [DataMember(Name = "timestamp")]
        [Required]
        public DateTimeOffset Timestamp { get; set; }

        [DataMember(Name = "message")]
        [Required]
        public string MessagePayload { get; set; }

        [DataMember(Name = "partition")]
        [Required]
        public string Partition { get; set; }
    }
}
