/*
 * Defines a data contract for a module's or connection's name, status text and message counters,
 * each serialized under a fixed key, plus a static holder of two status strings.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.ModuleOrConnectionStats
{
    [DataContract]
    public class ModuleOrConnectionStats
    {
        [Required]
        [DataMember(Name = "moduleOrConnName")]
        public string ModuleOrConnectionName { get; set; }
        
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Nullable, so a rate can be left absent instead of reading as zero.
        /// </summary>
        [DataMember(Name = "messagesPerSecond")]
        public decimal? MessagesPerSecond { get; set; }

        [DataMember(Name = "averageMessageSize")]
        public decimal? AverageMessageSize { get; set; }

        [DataMember(Name = "totalMessages")]
        public int TotalMessages { get; set; }
    }

    public static class ModuleOrConnectionStatsStatics
    {
        public static string RunningStatus = "Running";
        public static string ErrorStatus = "Error";
    }
}
