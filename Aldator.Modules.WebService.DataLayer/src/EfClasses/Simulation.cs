/*
 * Stores a simulation run for a deployment: target speedup, time and checkpoint intervals in one
 * time unit, start, end and stop times, status, type, stop reason and an optional recording id.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Aldator.Connectors.Common;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class Simulation
    {
        public int SimulationId { get; set; }
        /// <summary>
        /// Names the Deployment navigation below as the one this key belongs to.
        /// </summary>
        [ForeignKey("Deployment")]
        public int DeploymentId { get; set; }
        [DataMember(Name = "targetSpeedup")]
        public double TargetSpeedup { get; set; }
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
        /// Non-nullable, so before a stop is recorded it holds default(DateTimeOffset) rather than
        /// null, unlike MessageRecording.StopTime.
        /// </summary>
        [DataMember(Name = "stopTime")]
        public DateTimeOffset StopTime { get; set; }
        [DataMember(Name = "status")]
        public SimulationStatus Status { get; set; }
        [DataMember(Name = "simulationType")]
        public SimulationType SimulationType { get; set; }
        /// <summary>
        /// Same string form as MessageRecording.RecordingId; the blank line after the attribute
        /// does not detach it from the property.
        /// </summary>
        [DataMember(Name = "recordingId")]

        public string RecordingId { get; set; }
        [DataMember(Name = "stopReason")]
        public SimulationStopReason StopReason { get; set; }
        public Deployment Deployment { get; set; }
    }
}
