/*
 * Declares adding, finding and deleting a deployment's connection providers. It also classifies
 * connection type strings as persistence or alert providers and synchronizes providers with the
 * datagrid.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Connection;

namespace Aldator.Modules.WebService.ServiceLayer.Providers;

public interface IProviderService
{
    Task AddProviderAsync(string userId, ExternalDeploymentKey deploymentKey, ConnectionDetails connection);
    /// <summary>
    /// Despite its name, the connectionName parameter is a Connection entity, not a string.
    /// </summary>
    Task DeleteProviderAsync(string userId, ExternalDeploymentKey deploymentKey, DataLayer.EfClasses.Connection connectionName);
    bool IsPersistenceProviderByType(string connectionType);
    bool IsAlertProviderByType(string connectionType);
    DataLayer.EfClasses.Connection GetProviderByName(string userId, ExternalDeploymentKey deploymentKey, string connectionName);
    /// <summary>
    /// Takes the EF deployment entity directly and returns the deployment's Connection entities as
    /// an array.
    /// </summary>
    Task<DataLayer.EfClasses.Connection[]> SynchronizeDatagridAsync(DataLayer.EfClasses.Deployment deployment);
}
