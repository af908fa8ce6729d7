/*
 * Entity for a key string tied to one deployment; only id, key and description are marked
 * DataMember, so DeploymentId and the Deployment link stay out of serialized output.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class ApiKey
    {
        // Primary key
        [DataMember(Name = "id")]
        public int ApiKeyId { get; set; }
        public int DeploymentId { get; set; }
        public Deployment Deployment { get; set; }

        /// <summary>
        /// Required rejects a null key and MaxLength caps it at 100 characters.
        /// </summary>
        [DataMember(Name = "key")]
        [MaxLength(100)]
        [Required]
        public string KeyValue { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
