/*
 * One chart's payload: a widget name, an optional chart type string and a required list of points.
 * Each point is a timestamp carrying values for several groups.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class WidgetData
    {
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "chartType")]
        public string ChartType { get; set; }

        [Required]
        [DataMember(Name = "data")]
        public List<WidgetDatum> Data { get; set; }
    }
}
