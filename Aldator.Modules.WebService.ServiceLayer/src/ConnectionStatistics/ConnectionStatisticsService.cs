using System;
using System.Collections.Concurrent;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.ConnectionStatistics
{
    /// <summary>
    /// Service to manage connection statistics operations
    /// </summary>
    public class ConnectionStatisticsService : DeploymentCrudService<DataLayer.GridModels.ConnectionStatistics>, IConnectionStatisticsService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionStatisticsService"/> class.
        /// </summary>
        /// <param name="deploymentService">The deployment service.</param>
        public ConnectionStatisticsService(DeploymentService deploymentService) : base(deploymentService)
        {
        }

        /// <summary>
        /// Gets the name of the cache.
        /// </summary>
        protected override string CacheName => "__aldator_connection_statistics";

        /// <summary>
        /// Gets the key for an item.
        /// </summary>
        protected override string GetKeyForItem(DataLayer.GridModels.ConnectionStatistics item)
        {
            if (null == item)
            {
                throw new ArgumentNullException(nameof(item));
            }

            return item.Name;
        }
    }
}
