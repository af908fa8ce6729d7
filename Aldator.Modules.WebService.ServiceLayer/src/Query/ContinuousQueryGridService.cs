/*
 * Stores QuerySpec items through the DeploymentCrudService base class, supplying it only a fixed
 * cache name and a per-item key taken from QueryName.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;

namespace Aldator.Modules.WebService.ServiceLayer.Query
{
    public class ContinuousQueryGridService : DeploymentCrudService<QuerySpec>, IContinuousQueryGridService
    {

        public ContinuousQueryGridService(DeploymentService deploymentService)
            : base(deploymentService)
        {
        }

        protected override string CacheName => "__aldator_widgets";

        protected override string GetKeyForItem(QuerySpec item)
        {
            // A null item has no key, so it is rejected before QueryName is read; two specs with
            // the same QueryName give the same key.
            if (item == null) throw new ArgumentNullException(nameof(item));

            return item.QueryName;
        }
    }
}
