/*
 * One group's numeric value at the timestamp of its enclosing WidgetDatum. Both keys are required.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class WidgetDatumValue
    {
        [Required]
        [DataMember(Name = "group")]
        public string Group { get; set; }

        [Required]
        [DataMember(Name = "value")]
        public decimal Value { get; set; }
    }
}
