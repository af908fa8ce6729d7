/*
 * Data contract for a deployment's name, description and external id. It is serialized under
 * lower-camel member names, and validation requires only the name.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Deployment
{
    [DataContract]
    public class DeploymentDetails
    {
        [DataMember(Name = "name")]
        [Display(Name = "Deployment Name")]
        [Required]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        [Display(Name = "Description")]
        public string Description { get; set; }

        [DataMember(Name = "externalId")]
        [Display(Name = "External Id")]
        public string ExternalId { get; set; }
    }
}
