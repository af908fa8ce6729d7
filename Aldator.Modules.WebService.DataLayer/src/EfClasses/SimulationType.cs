/*
 * Lists the kinds of simulation; System.Text.Json writes them as member names.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SimulationType
{
    /// <summary>
    /// Zero, so this is the default.
    /// </summary>
    [EnumMember(Value = "Basic")]
    Basic = 0,
    [EnumMember(Value = "MessagePlayback")]
    MessagePlayback = 1
}
