/*
 * Declares management of a deployment's modules: adding module packages, deploying, restarting,
 * deleting, setting status, reading details and synchronizing with the datagrid. Operations come
 * in overloads that address the deployment by user, organization and deployment names or by an
 * ExternalDeploymentKey, and synchronization also accepts a Deployment entity. Bulk actions return
 * sequences of strings, while single-module actions return a bare Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aldator.Modules.WebService.DataLayer.EfClasses;
namespace Aldator.Modules.WebService.ServiceLayer.Module;

public interface IModuleService
{
    Task<IEnumerable<string>> DeployAllModules(string userName, string orgName, string deploymentName);
    Task<IEnumerable<string>> DeployAllModules(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task DeployModule(string userName, string orgName, string deploymentName, string moduleName);
    Task DeployModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName);
    /// <summary>
    /// One package call returns a sequence of Module entities, so a single resource file can yield
    /// several modules. The persistence provider name, the backing store policy integer and the
    /// write-behind interval in seconds are all fixed at add time.
    /// </summary>
    Task<IEnumerable<DataLayer.EfClasses.Module>> AddNewModulePackage(string userName, string orgName, string deploymentName, ResourceFile modelResourceFile, ModuleStatus status, string persistenceProviderName, int backingStorePolicy, int writeBehindIntervalSecs);
    Task<IEnumerable<DataLayer.EfClasses.Module>> AddNewModulePackage(string userName, ExternalDeploymentKey externalDeploymentKey, ResourceFile modelResourceFile, ModuleStatus status, string persistenceProviderName, int backingStorePolicy, int writeBehindIntervalSecs);

    /// <summary>
    /// removeExistingInstances has no default, so every caller of a delete must choose it
    /// explicitly.
    /// </summary>
    Task DeleteModule(string userName, string orgName, string deploymentName, string moduleName,
        bool removeExistingInstances);

    Task DeleteModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName,
        bool removeExistingInstances);

    Task<IEnumerable<string>> DeleteAllModules(string userName, string orgName, string deploymentName,
        bool removeExistingInstances);

    Task<IEnumerable<string>> DeleteAllModules(string userName, ExternalDeploymentKey externalDeploymentKey,
        bool removeExistingInstances);

    IEnumerable<ModuleDetails> GetAllModules(string userName, string orgName, string deploymentName);
    IEnumerable<ModuleDetails> GetAllModules(string userName, ExternalDeploymentKey externalDeploymentKey);
    ModuleDetails GetModule(string userName, string orgName, string deploymentName, string moduleName);
    ModuleDetails GetModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName);
    /// <summary>
    /// GetModuleDetails has the same parameters and return type as GetAllModules.
    /// </summary>
    IEnumerable<ModuleDetails> GetModuleDetails(string userName, string orgName, string deploymentName);
    IEnumerable<ModuleDetails> GetModuleDetails(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task<IEnumerable<string>> RestartAllModules(string userName, string orgName, string deploymentName);
    Task<IEnumerable<string>> RestartAllModules(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task RestartModule(string userName, string orgName, string deploymentName, string moduleName);
    Task RestartModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName);
    /// <summary>
    /// Status changes are synchronous and return nothing, unlike the deploy and restart actions.
    /// </summary>
    void SetModuleStatus(string userName, string orgName, string deploymentName, string moduleName, ModuleStatus newStatus);
    void SetModuleStatus(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName, ModuleStatus newStatus);
    /// <summary>
    /// Returns EF Module entities rather than ModuleDetails.
    /// </summary>
    Task<DataLayer.EfClasses.Module[]> SynchronizeDatagridAsync(string userName, string orgName, string deploymentName);
    Task<DataLayer.EfClasses.Module[]> SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task<DataLayer.EfClasses.Module[]> SynchronizeDatagridAsync(DataLayer.EfClasses.Deployment deployment);
}
