using Aldator.Connectors.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses;

[DataContract]
public class MessageRecording
{
    /// <summary>
    /// Server-assigned unique identifier
    /// </summary>
    [Required]
    [DataMember(Name = "id")]
    public int Id { get; set; }    

    /// <summary>
    /// Recording identifier
    /// </summary>
    [Required]
    [DataMember(Name = "recordingId")]
    public string RecordingId { get; set; } = null!;

    /// <summary>
    /// Friendly name for the recording (can have spaces etc. unlike RecordingId)
    /// </summary>
    [DataMember(Name = "name")]
    public string? Name { get; set; }

    /// <summary>
    /// Date and time that the simulation was started
    /// </summary>
    [Required]
    [DataMember(Name = "startTime")]
    public DateTimeOffset StartTime { get; set; }

    /// <summary>
    /// Simulation duration in zero or more units as specified in TimeUnit
    /// </summary>
    [DataMember(Name = "duration")]
    public int Duration { get; set; }

    /// <summary>
    /// Time units used in specifing Duration.  This will usually be seconds for most cases.
    /// </summary>
    [DataMember(Name = "timeUnit")]
    public TimeIntervalUnit TimeUnit { get; set; }

    /// <summary>
    /// Date and time that the simulation was stopped
    /// </summary>
    [DataMember(Name = "stopTime")]
    public DateTimeOffset? StopTime { get; set; }

    /// <summary>
    /// MessageRecording status
    /// </summary>
    [Required]
    [DataMember(Name = "status")]
    public global::Aldator.Connectors.Common.MessageRecording.MessageRecordingStatus Status { get; set; }

    /// <summary>
    /// If the recording is exported to a persistence mechanism, this is the time of the export
    /// </summary>
    [DataMember(Name = "exportTime")]
    public DateTimeOffset? ExportTime { get; set; }

    /// <summary>
    /// Name of the persistence module implementation being used to persist message recordings
    /// </summary>
    [DataMember(Name = "persistenceProvider")]
    public string? PersistenceProviderData { get; set; }

    /// <summary>
    /// The maximum number of messages to record
    /// </summary>
    [DataMember(Name = "maxRecordingSize")]
    public int MaxRecordingSize { get; set; }
}
