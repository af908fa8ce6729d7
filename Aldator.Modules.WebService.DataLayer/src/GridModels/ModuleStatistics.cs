/*
 * Per-module status and traffic snapshot shaped like ConnectionStatistics. DataMember sets the
 * JSON keys, and model validation requires Name and Status. The message rate and the average
 * message size may be null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class ModuleStatistics 
    {

        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [Required]
        [DataMember(Name = "status")]
        public ModuleStatus Status { get; set; }

        [DataMember(Name = "messagesPerSecond")]
        public decimal? MessagesPerSecond { get; set; }

        [DataMember(Name = "averageMessageSize")]
        public decimal? AverageMessageSize { get; set; }
    }
}
