/*
 * Historical chart payload nested the opposite way from WidgetData: each entry is a group with its
 * own timestamped series, so groups need not share timestamps. The model name, state field and
 * anomaly prompt are optional strings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class WidgetHistoricalData
    {
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }

        [DataMember(Name = "stateField")]
        public string StateField { get; set; }

        [Required]
        [DataMember(Name = "data")]
        public List<WidgetHistoricalDatum> Data { get; set; }

        [DataMember(Name = "anomalyPrompt")]
        public string AnomalyPrompt { get; set; }
    }
}
