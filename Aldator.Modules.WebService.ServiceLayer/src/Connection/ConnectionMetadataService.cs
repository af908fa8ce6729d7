/*
 * Stores connector metadata through the deployment-scoped CRUD base class. This class only
 * supplies the cache name and the key that identifies each connector.
 */
using Aldator.Connectors.Common;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;

namespace Aldator.Modules.WebService.ServiceLayer.Connection
{
    public class ConnectionMetadataService : DeploymentCrudService<ConnectorMetadata>, IConnectionMetadataService
    {
        protected override string CacheName => Constants.ConnectorMetadataNamespace;

        public ConnectionMetadataService(DeploymentService deploymentService)
            : base(deploymentService)
        {
        }

        /// <summary>
        /// Builds the key from the connector's Id and type. For example, Id 7 with ConnectorType
        /// "Sql" gives "__7_SqlConnector_IG".
        /// </summary>
        protected override string GetKeyForItem(ConnectorMetadata connector)
        {
            if (connector == null) throw new ArgumentNullException(nameof(connector));
            return $"__{connector.Id}_{connector.ConnectorType}Connector_IG";
        }
    }
}
