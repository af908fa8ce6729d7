using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.ApiKey
{
    /// <summary>
    /// Object containing api key details.
    /// </summary>
    [DataContract]
    public class ApiKeyDetails
    {
        /// <summary>
        /// Id
        /// </summary>
        [Required]
        [DataMember(Name = "id")]
        public int? Id { get; set; }

        /// <summary>
        /// Api key.
        /// </summary>
        [Required]
        [DataMember(Name = "key")]
        public string Key { get; set; }

        /// <summary>
        /// Description of the api key.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
