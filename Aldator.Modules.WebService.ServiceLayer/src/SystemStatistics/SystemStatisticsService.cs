/*
 * Stores SystemStatistics grid records through the DeploymentCrudService base, in the cache
 * "__aldator_system_statistics". Each record is keyed by its DeploymentName.
 */
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;

namespace Aldator.Modules.WebService.ServiceLayer.SystemStatistics
{
    /// <summary>
    /// An ISystemStatisticsService that stores system statistics
    /// per deployment.
    /// </summary>
    public class SystemStatisticsService : DeploymentCrudService<DataLayer.GridModels.SystemStatistics>, ISystemStatisticsService
    {
        public SystemStatisticsService(DeploymentService deploymentService) : base(deploymentService) { }
        protected override string CacheName => "__aldator_system_statistics";

        protected override string GetKeyForItem(Aldator.Modules.WebService.DataLayer.GridModels.SystemStatistics item)
        {
            // A null item is rejected with ArgumentNullException before any key is read.
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            // Items with the same DeploymentName get the same key.
            return item.DeploymentName;
        }
    }
}
