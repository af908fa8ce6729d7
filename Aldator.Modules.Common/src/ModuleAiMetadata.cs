/*
 * Describes a module for an AI assistant as a data contract with camel-case member names: a name,
 * free-text description, an optional list of key property names, and one PropertyAiMetadata entry
 * per public property.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.Common;

[DataContract()]
[Description("This holds the conceptual description of a module and its associated properties. It is used to give a better semantic description of modules to the AI agent.")]
public class ModuleAiMetadata
{
    /// <summary>
    /// Required is checked only when a DataAnnotations validator runs; the nullable type still lets
    /// a record without a name deserialize.
    /// </summary>
    [Required()]
    [DataMember(Name = "name")]
    [Description("The name of the module being described")]
    public string? Name {get; set;}

    [DataMember(Name = "description")]
    [Description("The description of the module, its purpose, its potential relationship to other modules, or any information the creator of the module can add to help AI agents understand key components or expected logic.")]
    public string? Description {get; set;}

    /// <summary>
    /// Entries are plain strings, and nothing here checks that each one matches a Name in
    /// Properties.
    /// </summary>
    [DataMember(Name = "keyProperties")]
    [Description("In case some properties of the module are more crucial than others, they should be listed in this collection. This will help the AI agent focus on key properties. If none are provided, we can assume all properties have similar importance.")]
    public List<string>? KeyProperties {get; set;}

    [Required()]
    [DataMember(Name = "properties")]
    [Description("The complete list of all public properties of the module and their descriptions.")]
    public List<PropertyAiMetadata>? Properties {get; set;}
}
