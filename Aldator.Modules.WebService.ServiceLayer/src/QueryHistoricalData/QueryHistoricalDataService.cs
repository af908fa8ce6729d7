/*
 * Keeps historical query results in the deployment CRUD service under a fixed cache name, keying
 * each result by its query name.
 */
using System;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.Query;

namespace Aldator.Modules.WebService.ServiceLayer.QueryHistoricalData
{
    /// <inheritdoc />
    public class QueryHistoricalDataService : DeploymentCrudService<QueryHistoricalDataResult>, IQueryHistoricalDataService
    {
        /// <inheritdoc />
        public QueryHistoricalDataService(DeploymentService deploymentService) : base(deploymentService)
        {
        }

        /// <inheritdoc />
        protected override string CacheName
        {
            get
            {
                // Fixed name for the cache holding these results; the key for each entry comes
                // from GetKeyForItem below.
                return "__aldator_query_historical_results";
            }
        }

        /// <inheritdoc />
        protected override string GetKeyForItem(Query.QueryHistoricalDataResult item)
        {
            // A null item is rejected before its QueryName is read.
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            // Results that share a query name map to the same key.
            return item.QueryName;
        }
    }
}
