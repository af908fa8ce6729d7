/*
 * Carries a key description in a data-contract body, serialized under the name "description" and
 * allowed to be null.
 */
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.ApiKey
{
    [DataContract]
    public class ModifyApiKeyDetails
    {
        /// <summary>
        /// The description of what an API key is used for, e.g. “For use with iOS app
        /// </summary>
        [DataMember(Name = "description")]
        public string? Description { get; set; }
    }
}
