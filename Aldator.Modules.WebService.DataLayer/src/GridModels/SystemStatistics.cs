/*
 * Deployment-wide health snapshot holding module and instance counts, CPU and memory use, message
 * throughput and a run state, serialized under the DataMember keys. Unlike the module and
 * connection snapshots, every figure here is a non-nullable number, so an unset one is written as
 * 0 rather than null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.GridModels
{
    [DataContract]
    public class SystemStatistics
    {
        [DataMember(Name = "numModules")]
        public long NumModules { get; set; }

        [Required]
        [DataMember(Name = "status")]
        public StatusEnum Status { get; set; }

        [DataMember(Name = "cpuUtilization")]
        public decimal CpuUtilization { get; set; }

        [DataMember(Name = "memoryInUseMb")]
        public decimal MemoryInUseMb { get; set; }

        [DataMember(Name = "messagesPerSecond")]
        public decimal MessagesPerSecond { get; set; }

        [DataMember(Name = "averageMessageSize")]
        public decimal AverageMessageSize { get; set; }

        [DataMember(Name = "activeInstances")]
        public long ActiveInstances { get; set; }

        [DataMember(Name = "totalInstances")]
        public long TotalInstances { get; set; }

        /// <summary>
        /// Falls back to "Default" when the caller never assigns a name, so the required key is
        /// filled unless a caller sets it to null.
        /// </summary>
        [Required]
        [DataMember(Name = "deploymentName")]
        public string DeploymentName { get; set; } = "Default";

        /// <summary>
        /// StringEnumConverter writes the EnumMember text, so StartedEnum is written as "Started".
        /// Members start at 1, so an unassigned Status stays 0, which has no name and is written as
        /// the number 0.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum
        {
            [EnumMember(Value = "Stopped")]
            StoppedEnum = 1,

            [EnumMember(Value = "Starting")]
            StartingEnum = 2,

            [EnumMember(Value = "Started")]
            StartedEnum = 3,

            [EnumMember(Value = "Stopping")]
            StoppingEnum = 4
        }
    }
}
