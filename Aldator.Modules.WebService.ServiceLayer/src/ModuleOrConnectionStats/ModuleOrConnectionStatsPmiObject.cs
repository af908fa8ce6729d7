/*
 * Data contract pairing a name with a model name, both marked required for validation and
 * serialized as name and modelName.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.ModuleOrConnectionStats
{
    [DataContract]
    public class ModuleOrConnectionStatsPmiObject
    {
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [Required]
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }
    }
}
