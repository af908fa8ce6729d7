using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Query
{
    /// <summary>
    /// A specification for a dynamic query
    /// </summary>
    [DataContract()]
    public class QuerySpec
    {
        /// <summary>
        /// The name of the model whose instances will be returned by the query
        /// </summary>
        [Required()]
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of rows to return
        /// </summary>
        [DataMember(Name = "rowLimit")]
        public int RowLimit { get; set; }

        /// <summary>
        /// A list of property names to return for each row
        /// </summary>
        [Required()]
        [DataMember(Name = "propertyNames")]
        public IEnumerable<string> PropertyNames { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the query
        /// </summary>
        /// <remarks>
        /// <para>
        /// If null or empty, the server typically provides a name that is based on the query specification and uniquely identifies
        /// the query.
        /// </para>
        /// </remarks>
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }

        /// <summary>
        /// Gets or sets the type of the results provided by the query
        /// </summary>
        [DataMember(Name = "resultsType")]
        public string ResultsType { get; set; }
        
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

        [DataMember(Name = "where")]
        public WhereStatement Where { get; set; }

        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "aiGenerated")]
        public bool AIGenerated { get; set; }

        [DataMember(Name = "anomalyPropertyNames")]
        public IEnumerable<string> AnomalyPropertyNames { get; set; }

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
    }

    /// <summary>
    /// The details of a dynamic query.
    /// </summary>
    [DataContract]
    public class QuerySpecDetails
    {
        /// <summary>
        /// Gets or sets the name of the model whose instances will be returned by the query.
        /// </summary>
        [Required]
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }
        
        /// <summary>
        /// Gets or sets the list of property names to return for each row.
        /// </summary>
        [Required]
        [DataMember(Name = "propertyNames")]
        public IEnumerable<string> PropertyNames { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of rows to return.
        /// </summary>
        [DataMember(Name = "rowLimit")]
        public int RowLimit { get; set; }

        /// <summary>
        /// Gets or sets the name of the query.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If null or empty, the server typically provides a name that is based on the query specification and uniquely identifies
        /// the query.
        /// </para>
        /// </remarks>
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }
        
        /// <summary>
        /// Gets or sets the type of the results provided by the query.
        /// </summary>
        [DataMember(Name = "resultsType")]
        public string ResultsType { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating if the result will include both inital data as well as continuous updates.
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
        
        [DataMember(Name = "where")]
        public WhereStatement Where { get; set; }

        [DataMember(Name = "aiGenerated")]
        public bool AIGenerated { get; set; }

        [DataMember(Name = "anomalyPropertyNames")]
        public IEnumerable<string> AnomalyPropertyNames { get; set; }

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
    }

    [DataContract]
    public class QuerySpecDetailsAndStatus
    {
        [DataMember(Name = "querySpec")]
        public QuerySpecDetails QuerySpec { get; set; }

        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }
    }

    [DataContract]
    public class QuerySpecSummary
    {
        [Required()]
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }
        
        [DataMember(Name = "isContinuous")]
        public bool IsContinuous { get; set; }

        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isAIGenerated")]
        public bool IsAIGenerated { get; set; }
    }
}
