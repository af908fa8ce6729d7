/*
 * Declares how a deployment's connections are managed: adding and deleting them, deploying,
 * enabling, disabling and restarting them, reading their details and names, and summarizing them.
 * Nearly every operation comes twice, once addressing the deployment by user, organization and
 * deployment names and once by an ExternalDeploymentKey, and a few also accept a loaded Deployment
 * entity. The state-changing calls are asynchronous, while the getters return results directly.
 * The bulk actions return a sequence of strings, whereas their single-connection forms return only
 * a Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aldator.Modules.WebService.DataLayer.EfClasses;
namespace Aldator.Modules.WebService.ServiceLayer.Connection;

public interface IConnectionService
{
    // Adding new or deleting connections
    Task AddNewConnection(string userName, string orgName, string deploymentName, ConnectionDetails newConnection);
    Task AddNewConnection(string userName, ExternalDeploymentKey externalDeploymentKey, ConnectionDetails newConnection);
    /// <summary>
    /// This overload takes the Deployment entity itself, so the caller must already hold it;
    /// GetDeploymentWithConnectionEntities returns that same type.
    /// </summary>
    Task AddNewConnection(DataLayer.EfClasses.Deployment deployment, ConnectionDetails newConnection);
    /// <summary>
    /// Deletion is addressed by connection name, while adding takes a full ConnectionDetails
    /// object.
    /// </summary>
    Task DeleteConnection(string userName, string orgName, string deploymentName, string connectionName);
    Task DeleteConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName);

    // Actions like deploy, disable
    Task<IEnumerable<string>> DeployAllConnections(string userName, string orgName, string deploymentName);
    Task<IEnumerable<string>> DeployAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task DeployConnection(string userName, string orgName, string deploymentName, string connectionName);
    Task DeployConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName);
    Task<IEnumerable<string>> DisableAllConnections(string userName, string orgName, string deploymentName);
    Task<IEnumerable<string>> DisableAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task DisableConnection(string userName, string orgName, string deploymentName, string connectionName);
    Task DisableConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName);
    Task<IEnumerable<string>> EnableAllConnections(string userName, string orgName, string deploymentName);
    Task<IEnumerable<string>> EnableAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task EnableConnection(string userName, string orgName, string deploymentName, string connectionName);
    Task EnableConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName);

    // Getting
    IEnumerable<ConnectionDetails> GetAllConnections(string userName, string orgName, string deploymentName);
    IEnumerable<ConnectionDetails> GetAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey);
    ConnectionDetails GetConnection(string userName, string orgName, string deploymentName, string connectionName);
    ConnectionDetails GetConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName);

    // Names
    IEnumerable<string> GetConnectionNames(string userName, string orgName, string deploymentName);
    IEnumerable<string> GetConnectionNames(string userName, ExternalDeploymentKey externalDeploymentKey);

    // Active
    Aldator.Connectors.Common.ConnectorMetadata GetActiveConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName);
    /// <summary>
    /// Unlike the other getters, the active-connection lookups exist only in the
    /// ExternalDeploymentKey form, and GetActiveConnection returns connector metadata rather than
    /// ConnectionDetails.
    /// </summary>
    IEnumerable<string> GetActiveConnectionNames(string userName, ExternalDeploymentKey externalDeploymentKey);

    // restart
    Task<IEnumerable<string>> RestartAllConnections(string userName, string orgName, string deploymentName);
    Task<IEnumerable<string>> RestartAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task RestartConnection(string userName, string orgName, string deploymentName, string connectionName);
    Task RestartConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName);

    // summary
    ConnectionsSummary GetConnectionsSummary(string userName, ExternalDeploymentKey externalDeploymentKey);
    /// <summary>
    /// Returns a Deployment entity, the type that the Deployment overloads of AddNewConnection and
    /// SynchronizeDatagridAsync accept, so its result can be passed straight to them.
    /// </summary>
    DataLayer.EfClasses.Deployment GetDeploymentWithConnectionEntities(string userName, ExternalDeploymentKey externalDeploymentKey);
    /// <summary>
    /// The datagrid sync overloads return EF Connection entities rather than the ConnectionDetails
    /// that the getters return.
    /// </summary>
    Task<DataLayer.EfClasses.Connection[]> SynchronizeDatagridAsync(string userName, string orgName, string deploymentName);
    Task<DataLayer.EfClasses.Connection[]> SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task<DataLayer.EfClasses.Connection[]> SynchronizeDatagridAsync(DataLayer.EfClasses.Deployment deployment);
}
