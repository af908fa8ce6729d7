/*
 * A single timestamped value inside one group's historical series. Both the timestamp and the
 * value are required keys.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class WidgetHistoricalDatumValue
    {
        [Required]
        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }

        [Required]
        [DataMember(Name = "value")]
        public decimal Value { get; set; }
    }
}
