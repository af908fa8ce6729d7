/*
 * Returns a string-to-string property map for a named model in a deployment, asynchronously by
 * names, by key or by Deployment entity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aldator.Modules.WebService.DataLayer.EfClasses;
namespace Aldator.Modules.WebService.ServiceLayer.ModuleSchema;

public interface IModuleSchemaService
{
    Task<IDictionary<string, string>> GetPropertiesAsync(string userId, string orgName, string deploymentName, string modelName);
    Task<IDictionary<string, string>> GetPropertiesAsync(string userId, ExternalDeploymentKey externalDeploymentKey, string modelName);
    Task<IDictionary<string, string>> GetPropertiesAsync(DataLayer.EfClasses.Deployment deployment, string modelName);
    /// <summary>
    /// The synchronous counterpart exists only for a Deployment entity.
    /// </summary>
    IDictionary<string, string> GetProperties(DataLayer.EfClasses.Deployment deployment, string modelName);
}
