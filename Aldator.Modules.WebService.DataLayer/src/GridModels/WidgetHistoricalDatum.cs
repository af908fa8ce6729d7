/*
 * One group's series inside a WidgetHistoricalData, holding that group's timestamped values in
 * list order.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class WidgetHistoricalDatum
    {
        [Required]
        [DataMember(Name = "group")]
        public string Group { get; set; }

        [Required]
        [DataMember(Name = "values")]
        public List<WidgetHistoricalDatumValue> Values { get; set; }
    }
}
