/*
 * Describes one module property as a data contract with camel-case member names: name and type are
 * marked required, while description, units and the normal operating range are optional text.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.Common;

[DataContract()]
[Description("A conceptual description of a module property.")]
public class PropertyAiMetadata
{
    [Required()]
    [DataMember(Name = "name")]
    [Description("The name of the property being described.")]
    public string? Name {get; set;}

    /// <summary>
    /// Type is free text rather than a System.Type, so any spelling of a type name is accepted.
    /// </summary>
    [Required()]
    [DataMember(Name = "type")]
    [Description("The data type of the property (e.g. Int32, double, string, bool, etc.)")]
    public string? Type {get; set;}

    [DataMember(Name = "description")]
    [Description("A complete description of the property, its purpose, its relationship to other properties, maybe range of operation, etc.")]
    public string? Description {get; set;}

    [DataMember(Name = "units")]
    [Description("The units that this property is expressed in (if numerical): it could be centimeters for a length, rotations per minute, or whatever units the property uses.")]
    public string? Units {get; set;}

    /// <summary>
    /// Both range bounds are strings, so a reader must parse them according to Type before
    /// comparing them with numeric values.
    /// </summary>
    [DataMember(Name = "minValue")]
    [Description("During normal operation, acceptable values are typically within a certain range. This is the low boundary of that normal range.")]
    public string? MinValue {get; set;}

    [DataMember(Name = "maxValue")]
    [Description("During normal operation, acceptable values are typically within a certain range. This is the high boundary of that normal range.")]
    public string? MaxValue {get; set;}
}
