using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.Api.Models
{
    /// <summary>
    /// A request model for updating a digital twin metadata.
    /// </summary>
    public class DigitalTwinMetadataUpdateRequest
    {
        /// <summary>
        /// The description field.
        /// </summary>
        [DataMember(Name = "description")]
        public string? Description { get; set; }
    }
}
