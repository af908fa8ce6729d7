/*
 * Serializable snapshot of a simulation's settings and live state, returned by
 * SimulationService.GetSimulationParameters. The settings come from the stored simulation record.
 * The effective speedup, current time and stop reason come from the cached state-control object,
 * and so does the status when that object exists. DataMember names give the camel-case field names
 * used when the snapshot is serialized.
 */
using System.Runtime.Serialization;
using Aldator.Connectors.Common;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Text.Json.Serialization;


namespace Aldator.Modules.WebService.ServiceLayer.Simulation
{
    [DataContract]
    public class SimulationParameters
    {
        [DataMember(Name = "targetSpeedup")]
        [JsonConverter(typeof(PreciseDoubleConverter))]
        public double TargetSpeedup { get; set; }

        /// <summary>
        /// Zero when no cached state-control object exists; otherwise the cached value.
        /// </summary>
        [DataMember(Name = "effectiveSpeedup")]
        [JsonConverter(typeof(PreciseDoubleConverter))]
        public double EffectiveSpeedup { get; set; }

        [DataMember(Name = "timeInterval")]
        public int TimeInterval { get; set; }

        [DataMember(Name = "checkpointInterval")]
        public int CheckpointInterval { get; set; }

        [DataMember(Name = "timeUnit")]
        public TimeIntervalUnit TimeUnit { get; set; }

        [DataMember(Name = "startTime")]
        public DateTimeOffset StartTime { get; set; }

        [DataMember(Name = "endTime")]
        public DateTimeOffset EndTime { get; set; }

        /// <summary>
        /// Unix epoch when no cached state exists. Otherwise it is converted from the cached
        /// millisecond count, and counts beyond the DateTimeOffset range become the maximum
        /// simulation time.
        /// </summary>
        [DataMember(Name = "currentTime")]
        public DateTimeOffset CurrentTime { get; set; }

        /// <summary>
        /// Cached status when present; otherwise the stored status, with Unknown reported as
        /// Stopped.
        /// </summary>
        [DataMember(Name = "status")]
        public SimulationStatus Status { get; set; }

        [DataMember(Name = "simulationType")] 
        public SimulationType SimulationType { get; set; }

        [DataMember(Name = "recordingId")]
        public string RecordingId { get; set; }

        /// <summary>
        /// NotSet when no cached state exists, even if the stored record holds a reason.
        /// </summary>
        [DataMember(Name = "stopReason")] 
        public SimulationStopReason StopReason { get; set; }
    }
}
