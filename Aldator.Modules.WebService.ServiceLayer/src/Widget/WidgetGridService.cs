/*
 * Describes a chart widget as a data contract: chart type, state field, aggregation, grouping,
 * grid placement, an optional where filter, AI anomaly settings and export targets.
 * WidgetGridService adds no storage logic of its own. It passes the DeploymentService to
 * DeploymentCrudService and supplies only a constant cache name and a per-item key taken from the
 * widget name.
 */
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

using E = Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Widget
{
    [DataContract]
    public class WidgetDetails
    {
        [DataMember(Name = "name")]
        [Required]
        public string WidgetName { get; set; }
        [DataMember(Name = "modelName")]
        [Required]
        public string ModelName { get; set; }
        [DataMember(Name = "chartType")]
        public string ChartType { get; set; }
        [DataMember(Name = "stateField")]
        [Required]
        public string StateField { get; set; }
        [DataMember(Name = "aggregationOperator")]
        public E.AggregateFunctionType AggregateFunctionType { get; set; }
        [DataMember(Name = "groupByField")]
        public string GroupByField { get; set; }
        /// <summary>
        /// Layout fields are nullable, so a request that omits them leaves them null rather than
        /// zero.
        /// </summary>
        [DataMember(Name = "displayWidth")]
        public int? DisplayWidth { get; set; }
        [DataMember(Name = "displayRow")]
        public int? DisplayRow { get; set; }
        [DataMember(Name = "rowSize")]
        public int? RowSize { get; set; }
        [DataMember(Name = "displayIndex")]
        public int? DisplayIndex { get; set; }
        /// <summary>
        /// Optional; stays null when the request omits it.
        /// </summary>
        [DataMember(Name = "where")]
        public WhereStatement Where { get; set; }

        //
        // AI related settings
        //
        [DataMember(Name = "aiGenerated")]
        public bool AIGenerated { get; set; }
        [DataMember(Name = "maxAnomalyDataPoints")]
        public int MaxAnomalyDataPoints {  get; set; }
        [DataMember(Name = "saveAnomalyDataIntervalSec")]
        public int SaveAnomalyDataIntervalSec { get; set; }
        [DataMember(Name = "lastAnomalyCaptureTime")]
        public long LastAnomalyCaptureTime { get; set; }
        [DataMember(Name = "anomalyDetectionEnabled")]
        public bool AnomalyDetectionEnabled { get; set; }

        [DataMember(Name = "exportTo")]
        public IEnumerable<string> ExportTo { get; set; }

        [DataMember(Name = "anomalyPrompt")]
        public string AnomalyPrompt { get; set; }
    }

    public class WidgetGridService : DeploymentCrudService<WidgetDetails>, IWidgetGridService
    {
        public WidgetGridService(DeploymentService deploymentService)
            : base(deploymentService)
        {
        }

        /// <summary>
        /// Returns the same constant on every call, so every instance uses one cache name.
        /// </summary>
        protected override string CacheName { get { return "__aldator_widgets"; } }

        /// <summary>
        /// The key is WidgetName alone, so two widgets named "Sales" on different models yield the
        /// same key; a null WidgetName is returned unchanged, and only a null item throws.
        /// </summary>
        protected override string GetKeyForItem(WidgetDetails item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            return item.WidgetName;
        }
    }
}
