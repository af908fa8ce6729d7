/*
 * Adds a persistence provider from a ConnectionDetails object, or deletes one by connection name,
 * for a deployment identified by a user ID and an ExternalDeploymentKey.
 */
using System.Threading.Tasks;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Connection;

namespace Aldator.Modules.WebService.ServiceLayer.Providers;

public interface IPersistenceProviderService
{
    Task AddPersistenceProviderAsync(string userId, ExternalDeploymentKey deploymentKey, ConnectionDetails connection);
    Task DeletePersistenceProviderAsync(string userId, ExternalDeploymentKey deploymentKey, string connectionName);
}
