/*
 * Widget is a per-deployment entity describing a chart over a model: the state field to aggregate,
 * the aggregate function, an optional group-by field and where clause, grid placement and anomaly
 * detection settings. Members are written under their DataMember names, while the IDs and the
 * DataExporters collection stay out of JSON.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class Widget
    {
        // Primary key
        public int WidgetId { get; set; }
        public int DeploymentId { get; set; }

        // global name to identify widget
        [Required]
        [DataMember(Name = "name")]
        public string WidgetName { get; set; }
        [Required]
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }
        [DataMember(Name = "chartType")]
        public string ChartType { get; set; }
        [Required]
        [DataMember(Name = "stateField")]
        public string StateField { get; set; }
        /// <summary>
        /// Written under aggregationOperator as the enum's lower-case text, e.g. "sum"; an unset
        /// value is 0, which no member holds because Min is 1.
        /// </summary>
        [DataMember(Name = "aggregationOperator")]
        public AggregateFunctionType AggregateFunctionType { get; set; }
        [DataMember(Name = "groupByField")]
        public string GroupByField { get; set; }

        /// <summary>
        /// Nullable so an unset layout slot stays null rather than 0; this name and DisplayIndex
        /// keep a capital first letter in JSON, unlike the camelCase members around them.
        /// </summary>
        [DataMember(Name = "DisplayWidth")]
        public int? DisplayWidth { get; set; }
        [DataMember(Name = "displayRow")]
        public int? DisplayRow { get; set; }
        [DataMember(Name = "rowSize")]
        public int? RowSize { get; set; }
        [DataMember(Name = "DisplayIndex")]
        public int? DisplayIndex { get; set; }

        [DataMember(Name = "whereClause")]
        public string WhereClause { get; set; }

        [DataMember(Name = "aiGenerated")]
        public bool AIGenerated { get; set; }

        // Forn anomaly detection
        [DataMember(Name = "maxAnomalyDataPoints")]
        public int MaxAnomalyDataPoints { get; set; }

        [DataMember(Name = "saveAnomalyDataIntervalSec")]
        public int SaveAnomalyDataIntervalSec { get; set; }
        [DataMember(Name = "lastAnomalyCaptureTime")]
        public long LastAnomalyCaptureTime { get; set; }

        [DataMember(Name = "anomalyDetectionEnabled")]
        public bool AnomalyDetectionEnabled { get; set; }

        [DataMember(Name = "anomalyPrompt")]
        public string AnomalyPrompt { get; set; }

        public ICollection<DataExporter> DataExporters { get; set; }
    }
}
