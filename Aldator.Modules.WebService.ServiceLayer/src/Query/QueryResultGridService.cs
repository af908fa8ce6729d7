/*
 * Defines the QueryResult contract, a grid of rows keyed by instance id with string property
 * values, plus a service that stores QueryResult items through DeploymentCrudService. The service
 * gives the base class only a fixed cache name and uses each result's QueryName as its key. The
 * Required attributes mark ModelName, ResultKeyType, PropertyNames, and each row's id and
 * properties for DataAnnotations validation. QueryName carries no Required attribute, yet it is
 * the value the service returns as the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.Query
{
    [DataContract]
    public class QueryResult
    {
        [Required]
        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }

        [Required]
        [DataMember(Name = "resultKeyType")]
        public string ResultKeyType { get; set; }

        [Required]
        [DataMember(Name = "propertyNames")]
        public IEnumerable<string> PropertyNames { get; set; }

        /// <summary>
        /// Used by QueryResultGridService as the storage key, so two results with the same
        /// QueryName share one key.
        /// </summary>
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }

        [DataMember(Name = "resultsType")]
        public string ResultsType { get; set; }
        
        [DataMember(Name = "continuous")]
        public bool Continuous { get; set; }
        
        [DataMember(Name = "iconShape")]
        public string IconShape { get; set; }
        [DataMember(Name = "iconColor")]
        public string IconColor { get; set; }
 
        /// <summary>
        /// RowNumber and RowTotal are plain values set by the producer; nothing in this file
        /// relates them to the number of Items.
        /// </summary>
        [DataMember(Name = "rowNumber")]
        public int RowNumber { get; set; }
        [DataMember(Name = "rowTotal")]
        public int RowTotal { get; set; }
        [DataMember(Name = "aiGenerated")]
        public bool AIGenerated { get; set; }
        [DataMember(Name = "items")]
        public IEnumerable<QueryResultItem> Items { get; set; }
    }

    [DataContract]
    public class QueryResultItem
    {
        [Required]
        [DataMember(Name = "id")]
        public string InstanceId { get; set; }

        [Required]
        [DataMember(Name = "properties")]
        public IEnumerable<string> Properties { get; set; }
    }

    public class QueryResultGridService : DeploymentCrudService<QueryResult>, IContinuousQueryResultGridService
    {

        public QueryResultGridService(DeploymentService deploymentService)
            : base(deploymentService)
        {
        }

        protected override string CacheName => "__aldator_query_results";

        protected override string GetKeyForItem(QueryResult item)
        {
            // A null item is rejected before QueryName is read, since the key comes from it.
            if (item == null) throw new ArgumentNullException(nameof(item));

            return item.QueryName;
        }
    }
}
