/*
 * Describes the contents of a package file as read with System.Text.Json: the package's
 * command-line parameters and a list of module entries. Each entry gives a module's name, runtime,
 * type, digital twin name and model identifier, and JsonPropertyName attributes bind every
 * property to its camel-case JSON field.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aldator.Modules.Common
{

    /// <summary>
    /// Instances of this class must consist only of primitive properties to ensure that deserialization does
    /// not fail with an exception.
    /// Properties whose value is not supplied by the JSON text are set to null (for reference types) or zero (for
    /// primitive types). 
    /// </summary>
    public class PackageDescriptor
    {
        [JsonPropertyName("cmdLineParams")]
        public string CmdLineParams { get; set; }

        /// <summary>
        /// This stays null when the JSON has no modules field, so callers must check it before
        /// enumerating.
        /// </summary>
        [JsonPropertyName("modules")]
        public IEnumerable<ModuleDescriptor> Modules { get; set; }

        /// <summary>
        /// Being a const, the file name belongs to the type and is not stored in each deserialized
        /// instance.
        /// </summary>
        public const string AldatorPackageFileName = "aldatorpackage.json";
    }

    /// <summary>
    /// Instances of this class must consist only of primitive properties to ensure that deserialization does
    /// not fail with an exception.
    /// Properties whose value is not supplied by the JSON text are set to null (for reference types) or zero (for
    /// primitive types). 
    /// </summary>
    public class ModuleDescriptor
    {
        [JsonPropertyName("moduleName")]
        public string ModuleName { get; set; }

        [JsonPropertyName("runtime")]
        public string Runtime { get; set; }

        [JsonPropertyName("moduleType")]
        public string ModuleType { get; set; }

        [JsonPropertyName("azureDigitalTwinModelIdentifier")]
        public string AzureDigitalTwinModelIdentifier { get; set; }

        [JsonPropertyName("digitalTwinName")]
        public string DigitalTwinName { get; set; }
    }
}
