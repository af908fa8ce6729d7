/*
 * Data contracts for a query's historical output: a result names the model, the query and its
 * anomaly properties, and holds one timestamped series of string property values per instance.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Query
{
    [DataContract]
    public class QueryHistoricalDataResult
    {
        /// <summary>
        /// Each DataMember Name sets the serialized key, which is camelCase and can differ from the
        /// property name.
        /// </summary>
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }
        [DataMember(Name = "anomalyPropertyNames")]
        public IEnumerable<string> AnomalyPropertyNames { get; set; }
        [DataMember(Name = "items")]
        public IEnumerable<QueryHistoricalData> Items { get; set; }
        [DataMember(Name = "anomalyPrompt")]
        public string AnomalyPrompt { get; set; }
    }

    [DataContract]
    public class QueryHistoricalData
    {
        /// <summary>
        /// Serialized as "id", not "instanceId", so clients must read and write that key.
        /// </summary>
        [DataMember(Name = "id")]
        public string InstanceId { get; set; }
        [DataMember(Name = "data")]
        public IEnumerable<QueryHistoricalDataItem> Data { get; set; }
    }

    [DataContract]
    public class QueryHistoricalDataItem
    {
        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }
        /// <summary>
        /// Values are carried as strings whatever their source type, so callers must convert them
        /// themselves.
        /// </summary>
        [DataMember(Name = "properties")]
        public IEnumerable<string> Properties { get; set; }
    }
}
