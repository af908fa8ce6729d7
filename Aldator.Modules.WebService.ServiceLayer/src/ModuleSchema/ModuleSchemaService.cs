/*
 * Looks up a model's property documentation, a string-to-string map, in a cache tied to a
 * deployment. The user/org and external-key overloads resolve the deployment entity through
 * DeploymentService and hand it to the deployment overload. The async and sync variants get the
 * cache from CacheFactory using the deployment's connection string, the shared cache name and
 * BuildCache, then read it by model name. A missing entry gives an empty map.
 */
using Microsoft.EntityFrameworkCore;

using Aldator.Client;

using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.Account;

namespace Aldator.Modules.WebService.ServiceLayer.ModuleSchema
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

    #region class
    /// <summary>
    /// service to get the model property output schema documentation
    /// </summary>
    public class ModuleSchemaService : IModuleSchemaService
    {
        #region ctor and vars

        /// <summary>
        /// Every deployment uses this one cache name, so caches differ only by the deployment's
        /// connection string.
        /// </summary>
        private static readonly string _cacheName = Constants.WidgetModulesNamespace;

        private readonly DeploymentService _deploymentService;

        private readonly IAccountService _accountService;

        public ModuleSchemaService(DeploymentService deploymentService, IAccountService accountService)
        {
            _deploymentService = deploymentService;
            _accountService = accountService;
        }

        /// <summary>
        /// Passed to CacheFactory as its build callback; it sets the DefaultModuleSerialization
        /// serializer and deserializer so values are written and read back as string maps.
        /// </summary>
        private Cache<string, IDictionary<string, string>> BuildCache(GridConnection gridConnection, string cacheName)
        {
            return new CacheBuilder<string, IDictionary<string, string>>(cacheName, gridConnection)
                .SetSerialization(DefaultModuleSerialization.Serialize<IDictionary<string, string>>, DefaultModuleSerialization.Deserialize<IDictionary<string, string>>)
                .Build();
        }

        #endregion

        #region IModelSchemaService

        public Task<IDictionary<string, string>> GetPropertiesAsync(string userId, string orgName, string deploymentName, string modelName)
        {
            Deployment deployment = _deploymentService.GetDeploymentEntity(userId, orgName, deploymentName);

            return GetPropertiesAsync(deployment, modelName);
        }

        /// <summary>
        /// Same flow as the org-name overload, but the deployment is found by an external key.
        /// </summary>
        public Task<IDictionary<string, string>> GetPropertiesAsync(string userId, ExternalDeploymentKey externalDeploymentKey, string modelName)
        {
            Deployment deployment = _deploymentService.GetDeploymentEntity(userId, externalDeploymentKey);

            return GetPropertiesAsync(deployment, modelName);
        }

        public async Task<IDictionary<string, string>> GetPropertiesAsync(Deployment deployment, string modelName)
        {
            // Checked before any cache call, so a null or empty name throws ArgumentException and
            // no read is made.
            if (string.IsNullOrEmpty(modelName))
            {
                throw new ArgumentException("modelName cannot be blank", nameof(modelName));
            }
            
            Cache<string, IDictionary<string, string>> cache =
                await CacheFactory<string, IDictionary<string, string>>.GetCacheAsync(deployment.AldatorConnectionString, _cacheName, BuildCache);

            CacheResponse<string, IDictionary<string, string>> cacheResponse = await cache.ReadAsync(modelName);

            // NotFound becomes a new empty dictionary, so callers can enumerate without a null
            // check; any other result returns the cached Value as is.
            if (cacheResponse.Result == ServerResult.NotFound)
            {
                return new Dictionary<string, string>();
            }

            return cacheResponse.Value;
        }

        /// <summary>
        /// Blocking twin of the async overload, with the same validation, lookup and
        /// empty-on-NotFound rule.
        /// </summary>
        public IDictionary<string, string> GetProperties(Deployment deployment, string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
                throw new ArgumentException("modelName cannot be blank", nameof(modelName));

            var cache = CacheFactory<string, IDictionary<string, string>>.GetCache(deployment.AldatorConnectionString, _cacheName, BuildCache);
            var cacheResponse = cache.Read(modelName);

            if (cacheResponse.Result == ServerResult.NotFound)
                return new Dictionary<string, string>();

            return cacheResponse.Value;
        }

        #endregion

    }
    #endregion
}
