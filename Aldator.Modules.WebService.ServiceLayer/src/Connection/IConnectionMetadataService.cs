using Aldator.Connectors.Common;

namespace Aldator.Modules.WebService.ServiceLayer.Connection
{
    /// <summary>
    /// Keeps the connector metadata of a deployment in the grid.
    /// </summary>
    public interface IConnectionMetadataService : IDeploymentCrudService<ConnectorMetadata>
    {
    }
}
