/*
 * Declares storage and lookup of named resources for one deployment, with each operation offered
 * by user, organization and deployment names or by an ExternalDeploymentKey. All of its calls are
 * synchronous.
 */
using System.Collections.Generic;
using Aldator.Modules.WebService.DataLayer.EfClasses;
namespace Aldator.Modules.WebService.ServiceLayer.DeploymentResource;

public interface IDeploymentResourceService
{
    /// <summary>
    /// Takes the whole DeploymentResource entity, with no separate resource name argument, and one
    /// call covers both adding and updating.
    /// </summary>
    void AddOrUpdateResource(string userName, string orgName, string deploymentName, DataLayer.EfClasses.DeploymentResource resource);
    void AddOrUpdateResource(string userName, ExternalDeploymentKey externalDeploymentKey, DataLayer.EfClasses.DeploymentResource resource);
    /// <summary>
    /// The nullable return means a lookup can yield null, which callers must check before use.
    /// </summary>
    DataLayer.EfClasses.DeploymentResource? GetResourceByName(string userName, string orgName, string deploymentName, string resourceName);
    DataLayer.EfClasses.DeploymentResource? GetResourceByName(string userName, ExternalDeploymentKey externalDeploymentKey, string resourceName);
    void DeleteResourceByName(string userName, string orgName, string deploymentName, string resourceName);
    void DeleteResourceByName(string userName, ExternalDeploymentKey externalDeploymentKey, string resourceName);
    /// <summary>
    /// Filters by a ResourceType value rather than by name.
    /// </summary>
    IEnumerable<DataLayer.EfClasses.DeploymentResource> GetAllResourcesByType(string userName, string orgName,string deploymentName, ResourceType resourceType);
    IEnumerable<DataLayer.EfClasses.DeploymentResource> GetAllResourcesByType(string userName, ExternalDeploymentKey externalDeploymentKey, ResourceType resourceType);
}
