/*
 * Lists why a simulation stopped, each with a spaced label for display and a compact name for
 * serialization.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses;

/// <summary>
/// System.Text.Json writes member names, not EnumMember values; these always match here, so the
/// output is the same either way.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SimulationStopReason {
    /// <summary>
    /// Zero is the default value, so a reason that is never assigned reads as NotSet.
    /// </summary>
    [Display(Name = "Not Set")]
    [EnumMember(Value = "NotSet")]
    NotSet = 0,
    [Display(Name = "User Requested")]
    [EnumMember(Value = "UserRequested")]
    UserRequested = 1,
    [Display(Name = "End Time Reached")]
    [EnumMember(Value = "EndTimeReached")]
    EndTimeReached = 2,
    [Display(Name = "No Remaining Work")]
    [EnumMember(Value = "NoRemainingWork")]
    NoRemainingWork = 3,
    [Display(Name = "Instance Requested Stop")]
    [EnumMember(Value = "InstanceRequestedStop")]
    InstanceRequestedStop = 4,
    [Display(Name = "Unexpected Change In Configuration")]
    [EnumMember(Value = "UnexpectedChangeInConfiguration")]
    UnexpectedChangeInConfiguration = 5,
    [Display(Name = "Unexpected Error")]
    [EnumMember(Value = "UnexpectedError")]
    UnexpectedError = 6,
    [Display(Name = "No Simulation Models")]
    [EnumMember(Value = "NoSimModels")]
    NoSimModels = 7
}
