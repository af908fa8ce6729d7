/*
 * Query is a per-deployment entity describing a stored query: the model it targets, its property
 * list, row limit and where clause, plus icon display settings, run flags and anomaly detection
 * settings. Every member except QueryId and DeploymentId is marked DataMember under a camelCase
 * name, so those two IDs stay out of JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class Query
    {
        // Primary key
        public int QueryId { get; set; }
        public int DeploymentId { get; set; }

        // global name to identify query
        [Required]
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }
        [Required]
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }
        /// <summary>
        /// A plain int with no range attribute, so 0 and negative values pass validation unchanged.
        /// </summary>
        [DataMember(Name = "rowLimit")]
        public int RowLimit { get; set; }
        /// <summary>
        /// One string holds the whole set of property names and is serialized as propertyNames.
        /// </summary>
        [Required]
        [DataMember(Name = "propertyNames")]
        public string PropertyNamesCollection { get; set; }

        // New field for q = queries
        [DataMember(Name = "resultsType")]
        public string ResultsType { get; set; }

        [DataMember(Name = "continuous")]
        public bool Continuous { get; set; }

        // For q=query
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

        // Forn anomaly detection
        [DataMember(Name = "anomalyPropertyNames")]
        public string AnomalyPropertyNames { get; set; }

        [DataMember(Name = "maxAnomalyDataPoints")]
        public int MaxAnomalyDataPoints { get; set; }

        [DataMember(Name = "saveAnomalyDataIntervalSec")]
        public int SaveAnomalyDataIntervalSec { get; set; }
        /// <summary>
        /// Kept as a long with no unit or epoch stated here, so every writer and reader must share
        /// one convention.
        /// </summary>
        [DataMember(Name = "lastAnomalyCaptureTime")]
        public long LastAnomalyCaptureTime { get; set; }

        [DataMember(Name = "anomalyDetectionEnabled")]
        public bool AnomalyDetectionEnabled { get; set; }

        [DataMember(Name = "anomalyPrompt")]
        public string AnomalyPrompt { get; set; }
    }
}
