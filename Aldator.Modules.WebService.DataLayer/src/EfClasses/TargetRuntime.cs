/*
 * Lists the runtimes that simulation models can target.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses;

[DataContract]
[JsonConverter(typeof(StringEnumConverter))]
public enum TargetRuntime {

    /// <summary>
    /// Numbering starts at one, so the default value of zero matches no member.
    /// </summary>
    [EnumMember(Value = "dotnet")]
    DotNet = 1,

    [EnumMember(Value = "java")]
    Java = 2,

    [EnumMember(Value = "JavaScript")]
    JavaScript = 3,

    [EnumMember(Value = "rules")]
    Rules = 4,

    [EnumMember(Value = "DotNetCore")]
    DotNetCore = 5
}
