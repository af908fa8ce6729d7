/*
 * Stores a saved query over one model within a deployment: the properties to return, an optional
 * where clause, a row limit, how results appear on a map, whether it runs continuously, and
 * settings for AI anomaly detection on chosen properties. Widget carries the same anomaly fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class Query
    {
        public int QueryId { get; set; }
        public int DeploymentId { get; set; }
        [Required]
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }
        [Required]
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }
        [DataMember(Name = "rowLimit")]
        public int RowLimit { get; set; }
        /// <summary>
        /// Several property names kept in one string; it is required, while AnomalyPropertyNames is
        /// optional.
        /// </summary>
        [Required]
        [DataMember(Name = "propertyNames")]
        public string PropertyNamesCollection { get; set; }
        [DataMember(Name = "resultsType")]
        public string ResultsType { get; set; }
        /// <summary>
        /// Continuous and IsRunning are separate flags; nothing here ties one to the other.
        /// </summary>
        [DataMember(Name = "continuous")]
        public bool Continuous { get; set; }
        [DataMember(Name = "iconShape")]
        public string IconShape { get; set; }
        [DataMember(Name = "iconColor")]
        public string IconColor { get; set; }
        [DataMember(Name = "iconName")]
        public string IconName { get; set; }
        [DataMember(Name = "iconUrl")]
        public string IconUrl { get; set; }
        [DataMember(Name = "whereClause")]
        public string WhereClause { get; set; }
        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }
        [DataMember(Name = "aiGenerated")]
        public bool AIGenerated { get; set; }
        [DataMember(Name = "anomalyPropertyNames")]
        public string AnomalyPropertyNames { get; set; }
        /// <summary>
        /// The anomaly limits are plain ints with no range attributes, so 0 or negative values are
        /// not rejected here.
        /// </summary>
        [DataMember(Name = "maxAnomalyDataPoints")]
        public int MaxAnomalyDataPoints { get; set; }
        [DataMember(Name = "saveAnomalyDataIntervalSec")]
        public int SaveAnomalyDataIntervalSec { get; set; }
        /// <summary>
        /// A non-nullable long, so a new instance holds 0 until a capture time is stored.
        /// </summary>
        [DataMember(Name = "lastAnomalyCaptureTime")]
        public long LastAnomalyCaptureTime { get; set; }
        [DataMember(Name = "anomalyDetectionEnabled")]
        public bool AnomalyDetectionEnabled { get; set; }
        [DataMember(Name = "anomalyPrompt")]
        public string AnomalyPrompt { get; set; }
        [DataMember(Name = "relatesToDigitalTwin")]
        public bool RelatesToDigitalTwin { get; set; }
    }
}
