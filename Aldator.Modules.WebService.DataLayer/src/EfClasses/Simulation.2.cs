/*
 * Defines the enums and the Simulation record that the web service's data layer stores and sends
 * for a simulation run. Simulation is tied to its Deployment through DeploymentId, and its Status,
 * SimulationType and StopReason fields take their values from the enums here. Serialized members
 * carry camelCase DataMember names. The key, the foreign key and the navigation property have
 * none, so they stay out of data contract output.
 */
using Aldator.Connectors.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses;

/// <summary>
/// Without a JSON converter attribute, System.Text.Json writes these values as numbers; Unspecified
/// is 0 and so the default.
/// </summary>
public enum ProductName
{
    Unspecified,
    DigitalTwins,
    ActiveCaching
}

/// <summary>
/// JsonStringEnumConverter writes member names as text; each EnumMember value equals its member
/// name, so the text is the same under either serializer.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SimulationCommand
{
    [EnumMember(Value = "Enable")]
    Enable,

    [EnumMember(Value = "Disable")]
    Disable,

    [EnumMember(Value = "Start")]
    Start,

    [EnumMember(Value = "Pause")]
    Pause,

    [EnumMember(Value = "Resume")]
    Resume,

    [EnumMember(Value = "Stop")]
    Stop
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SimulationStatus
{
    /// <summary>
    /// Unknown is 0, so a Simulation whose Status is never set reads as Unknown.
    /// </summary>
    [EnumMember(Value = "Unknown")]
    Unknown = 0,

    [EnumMember(Value = "Disabled")]
    Disabled,

    [EnumMember(Value = "Stopped")]
    Stopped,

    [EnumMember(Value = "Running")]
    Running,

    [EnumMember(Value = "Paused")]
    Paused
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SimulationType
{
    [EnumMember(Value = "Basic")]
    Basic,

    [EnumMember(Value = "MessagePlayback")]
    MessagePlayback
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SimulationStopReason
{
    /// <summary>
    /// Display names give spaced labels for showing a reason; NotSet is 0 and stays the StopReason
    /// until one is assigned.
    /// </summary>
    [EnumMember(Value = "NotSet")]
    [Display(Name = "Not Set")]
    NotSet,

    [EnumMember(Value = "UserRequested")]
    [Display(Name = "User Requested")]
    UserRequested,

    [EnumMember(Value = "EndTimeReached")]
    [Display(Name = "End Time Reached")]
    EndTimeReached,

    [EnumMember(Value = "NoRemainingWork")]
    [Display(Name = "No Remaining Work")]
    NoRemainingWork,

    [EnumMember(Value = "InstanceRequestedStop")]
    [Display(Name = "Instance Requested Stop")]
    InstanceRequestedStop,

    [EnumMember(Value = "UnexpectedChangeInConfiguration")]
    [Display(Name = "Unexpected Change In Configuration")]
    UnexpectedChangeInConfiguration,

    [EnumMember(Value = "UnexpectedError")]
    [Display(Name = "Unexpected Error")]
    UnexpectedError,

    [EnumMember(Value = "NoSimModels")]
    [Display(Name = "No Simulation Models")]
    NoSimModels
}

[DataContract]
public class Simulation
{
    /// <summary>
    /// Named after the class plus Id, so Entity Framework treats it as the primary key by
    /// convention.
    /// </summary>
    public int SimulationId { get; set; }

    /// <summary>
    /// Links this column to the Deployment navigation property below.
    /// </summary>
    [ForeignKey("Deployment")]
    public int DeploymentId { get; set; }

    [DataMember(Name = "targetSpeedup")]
    public double TargetSpeedup { get; set; }

    [DataMember(Name = "timeInterval")]
    public int TimeInterval { get; set; }

    [DataMember(Name = "checkpointInterval")]
    public int CheckpointInterval { get; set; }

    [DataMember(Name = "timeUnit")]
    public TimeIntervalUnit TimeUnit { get; set; }

    [DataMember(Name = "startTime")]
    public DateTimeOffset StartTime { get; set; }

    [DataMember(Name = "endTime")]
    public DateTimeOffset EndTime { get; set; }

    [DataMember(Name = "stopTime")]
    public DateTimeOffset StopTime { get; set; }

    [DataMember(Name = "status")]
    public SimulationStatus Status { get; set; }

    [DataMember(Name = "simulationType")]
    public SimulationType SimulationType { get; set; }

    // Identifier that maps to a recording, which can be played back using the SimulationType=MessagePlayback
    [DataMember(Name = "recordingId")]
    public string? RecordingId { get; set; }

    [DataMember(Name = "stopReason")]
    public SimulationStopReason StopReason { get; set; }

    /// <summary>
    /// null! silences the nullable warning; the property stays null until it is assigned or loaded.
    /// </summary>
    public Deployment Deployment { get; set; } = null!;

}
