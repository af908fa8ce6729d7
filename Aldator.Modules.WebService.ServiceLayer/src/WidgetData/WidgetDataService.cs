/*
 * Stores WidgetData grid records through the DeploymentCrudService base, in the cache
 * "__aldator_widget_data", keyed by each item's Name.
 */
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;

namespace Aldator.Modules.WebService.ServiceLayer.WidgetData
{
    public class WidgetDataService : DeploymentCrudService<DataLayer.GridModels.WidgetData>, IWidgetDataService
    {
        public WidgetDataService(DeploymentService deploymentService) : base(deploymentService) { }
        protected override string CacheName => "__aldator_widget_data";

        protected override string GetKeyForItem(Aldator.Modules.WebService.DataLayer.GridModels.WidgetData item)
        {
            // A null item throws ArgumentNullException instead of failing on the Name lookup.
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            return item.Name;
        }
    }
}
