/*
 * Widget data serialized as a named list of group-to-value pairs under "data"; SectionalData keeps
 * insertion order and, unlike a dictionary, allows duplicate group names.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.Api.Models
{
    [DataContract]
    public class SectionalWidgetDataDTO : WidgetDataDTO
    {
        [Required]
        [DataMember(Name = "data")]
        public SectionalData Data { get; set; }
    }

    public class SectionalData : System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, decimal>>
    {
        public void Add(string group, decimal value)
        {
            Add(new System.Collections.Generic.KeyValuePair<string, decimal> (group, value));
        }
    }
}
