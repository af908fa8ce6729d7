/*
 * Lists the states a simulation can be in; System.Text.Json writes each one as its member name.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses;

/// <summary>
/// This converter ignores EnumMember values, but here each value equals its member name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SimulationStatus { 
    /// <summary>
    /// Zero is the default value, so a status that is never set reads as Unknown.
    /// </summary>
    [EnumMember(Value = "Unknown")]
    Unknown = 0,
    [EnumMember(Value = "Disabled")]
    Disabled = 1,
    [EnumMember(Value = "Stopped")]
    Stopped = 2,
    [EnumMember(Value = "Running")]
    Running = 3,
    [EnumMember(Value = "Paused")]
    Paused = 4
}
