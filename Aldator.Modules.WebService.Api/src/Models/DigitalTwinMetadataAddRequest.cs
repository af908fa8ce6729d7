using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.Api.Models
{
    /// <summary>
    /// A request model for adding a digital twin metadata.
    /// </summary>
    public class DigitalTwinMetadataAddRequest
    {
        /// <summary>
        /// The digitalTwinName field.
        /// </summary>
        [DataMember(Name = "digitalTwinName")]
        public string? DigitalTwinName { get; set; }

        /// <summary>
        /// The description field.
        /// </summary>
        [DataMember(Name = "description")]
        public string? Description { get; set; }
    }
}
