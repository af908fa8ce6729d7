/*
 * Stores a dashboard chart over one model in a deployment: the field charted, an aggregate and
 * group-by field, an optional where clause, its layout position and size, AI anomaly settings
 * matching those on Query, and linked data exporters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class Widget
    {
        public int WidgetId { get; set; }
        public int DeploymentId { get; set; }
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
        /// Serialized under "aggregationOperator" using the lowercase EnumMember text, so Average
        /// is written as "average".
        /// </summary>
        [DataMember(Name = "aggregationOperator")]
        public AggregateFunctionType AggregateFunctionType { get; set; }
        [DataMember(Name = "groupByField")]
        public string GroupByField { get; set; }
        /// <summary>
        /// The serialized keys "DisplayWidth" and "DisplayIndex" start with a capital letter,
        /// unlike the camel-case keys around them; clients that write exact names must match that
        /// case.
        /// </summary>
        [DataMember(Name = "DisplayWidth")]
        public int? DisplayWidth { get; set; }
        /// <summary>
        /// Layout values are nullable, so a widget can be stored with no width, row, size or
        /// position.
        /// </summary>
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
        [DataMember(Name = "relatesToDigitalTwin")]
        public bool RelatesToDigitalTwin { get; set; }
        /// <summary>
        /// Not a DataMember, so exporters stay out of data-contract serialization.
        /// </summary>
        public ICollection<DataExporter> DataExporters { get; set; }
    }
}
