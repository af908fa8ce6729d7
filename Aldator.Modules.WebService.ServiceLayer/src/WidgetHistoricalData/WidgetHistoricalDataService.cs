/*
 * Stores WidgetHistoricalData grid records through the DeploymentCrudService base, keyed by each
 * item's Name.
 */
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;

namespace Aldator.Modules.WebService.ServiceLayer.WidgetHistoricalData
{
    public class WidgetHistoricalDataService : DeploymentCrudService<DataLayer.GridModels.WidgetHistoricalData>, IWidgetHistoricalDataService
    {
        public WidgetHistoricalDataService(DeploymentService deploymentService) : base(deploymentService) { }

        /// <summary>
        /// This cache name differs from the widget data cache, so equal Names in the two services
        /// are kept in separate caches.
        /// </summary>
        protected override string CacheName => "__aldator_widget_historical_results";

        protected override string GetKeyForItem(Aldator.Modules.WebService.DataLayer.GridModels.WidgetHistoricalData item)
        {
            if (item == null)
            {
                // A null item throws ArgumentNullException before its Name is read.
                throw new ArgumentNullException(nameof(item));
            }
            return item.Name;
        }
    }
}
