/*
 * Per-connection traffic snapshot serialized under the camelCase keys that DataMember sets. Only
 * marked members are written, and model validation checks Name. The two rate figures are nullable
 * and are written as null when unset.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class ConnectionStatistics
    {
        
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "status")]
        public ConnectionStatus Status { get; set; }

        [DataMember(Name = "messagesPerSecond")]
        public decimal? MessagesPerSecond { get; set; }

        [DataMember(Name = "averageMessageSize")]
        public decimal? AverageMessageSize { get; set; }
    }
}
