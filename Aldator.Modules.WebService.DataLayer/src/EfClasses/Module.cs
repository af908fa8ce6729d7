/*
 * Represents one object model in a deployment, with its type, name, configuration JSON text and
 * resource files; it may optionally belong to a digital twin.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class Module
    {
        public int ModuleId { get; set; }
        public int DeploymentId { get; set; }
        /// <summary>
        /// Nullable, so a module can exist without a digital twin.
        /// </summary>
        public int? DigitalTwinMetadataId { get; set; }
        public DigitalTwinMetadata DigitalTwinMetadata { get; set; }
        [DataMember(Name = "moduleType")]
        public ModuleType ModuleType { get; set; }
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty string, not null, for new instances.
        /// </summary>
        [Required]
        [DataMember(Name = "moduleConfig")]
        public string ModuleConfigurationAsJson { get; set; } = string.Empty;
        public ICollection<ResourceFile> ResourceFiles { get; set; } = new List<ResourceFile>();
    }
}
