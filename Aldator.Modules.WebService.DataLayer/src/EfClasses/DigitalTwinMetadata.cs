/*
 * Describes a named digital twin in a deployment and the object models that make it up.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class DigitalTwinMetadata
    {
        public int DigitalTwinMetadataId { get; set; }
        public int DeploymentId { get; set; }
        [DataMember(Name = "description")]
        public string Description { get; set; }
        [Required]
        [DataMember(Name = "digitalTwinName")]
        public string DigitalTwinName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so adding models needs no null check; each Module points back
        /// through DigitalTwinMetadataId.
        /// </summary>
        public ICollection<Module> ObjectModels { get; set; } = new List<Module>();
    }
}
