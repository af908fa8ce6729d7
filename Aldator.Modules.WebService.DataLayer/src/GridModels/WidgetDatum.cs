/*
 * One chart point: a single timestamp with one value per group, so all groups in a WidgetData
 * share the same timestamps.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class WidgetDatum
    {
        [Required]
        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }

        [Required]
        [DataMember(Name = "values")]
        public List<WidgetDatumValue> Values { get; set; }
    }
}
