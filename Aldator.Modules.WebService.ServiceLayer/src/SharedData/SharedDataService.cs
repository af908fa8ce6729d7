/*
 * Manages named byte-array objects shared within a deployment, grouped into namespaces that are
 * either a module name or the "__global" placeholder. Each namespace maps to one grid cache,
 * opened on first use from the deployment's connection string and kept in a static dictionary
 * keyed by organization ID, deployment ID and namespace, so every instance of the service reuses
 * it until InvalidateCache drops the entry. Every call that reaches a cache goes through GetCache,
 * which first looks up the deployment with the user name. Cache result codes are turned into
 * KeyNotFound, DuplicateName or ObjectNotFound exceptions, and listing calls read each key
 * synchronously.
 */
using Aldator.Client;
using Aldator.Client.QuerySupport;
using Aldator.Modules.WebService.DataLayer.EfCode;
using System.Collections.Concurrent;
using System.Data;

namespace Aldator.Modules.WebService.ServiceLayer.SharedData
{
    public class SharedDataService : ISharedDataService
    {
        // The key for this dictionary is a tuple with 3 values; org external ID, deployment external ID, and namespace name
        private static ConcurrentDictionary<(string orgExtId, string deploymentExtId, string namespaceName), Cache<string, byte[]>> s_caches = new ConcurrentDictionary<(string, string, string), Cache<string, byte[]>>();
        /// <summary>
        /// Namespace value that selects the deployment-wide cache instead of a module's cache;
        /// CreateSharedDataObject skips the module check for it.
        /// </summary>
        public const string GlobalSharedDataNamespacePlaceholder = "__global";
        private DataContext _context;

        public SharedDataService(DataContext context)
        {
            _context = context;
        }

        public async Task CreateSharedDataObject(string userName, string orgExtId, string deploymentExtId, string modelName, string objectName, byte[] objectData)
        {
            // A module namespace must name an existing module of the deployment; SingleOrDefault
            // throws if two modules share that name.
            if (modelName != GlobalSharedDataNamespacePlaceholder)
            {
                var deployment = GetDeploymentWithModules(userName, orgExtId, deploymentExtId);
                var model = deployment.Modules.SingleOrDefault(t => t.Name == modelName);
                if (model == null)
                    throw new KeyNotFoundException($"Module '{modelName}' does not exist");
            }
            var cache = GetCache(userName, orgExtId, deploymentExtId, modelName);
            // AddAsync does not overwrite: an existing name returns AlreadyExistsError, which
            // becomes a DuplicateNameException; other result codes pass silently.
            var response = await cache.AddAsync(objectName, objectData);
            if (response.Result == ServerResult.AlreadyExistsError)
                throw new DuplicateNameException($"An object named '{objectName}' already exists in the namespace {modelName}");
            return;
        }

        public async Task DeleteAllSharedDataObjects(string userName, string orgExtId, string deploymentExtId) 
        {
            // Get the current deployment with module info
            var deployment = GetDeploymentWithModules(userName, orgExtId, deploymentExtId);
            var modules = deployment.Modules;
            // Loop through list of modules that exist and clear all namespaces of shared data
            foreach (var module in modules)
            {
                // A cache client is built and added to s_caches for every module, even one that
                // never stored data, before it is cleared.
                var sharedDataCache_Module = GetCache(userName, orgExtId, deploymentExtId, module.Name);
                await sharedDataCache_Module.ClearAsync();
            }
            // Also do this for the global namespace
            var sharedDataCache_Global = GetCache(userName, orgExtId, deploymentExtId, GlobalSharedDataNamespacePlaceholder);
            await sharedDataCache_Global.ClearAsync();
            return;
        }

        public async Task DeleteSharedDataObject(string userName, string orgExtId, string deploymentExtId, string modelName, string objectName)
        {
            // Unlike CreateSharedDataObject, the namespace is not checked against the deployment's
            // modules here.
            var cache = GetCache(userName, orgExtId, deploymentExtId, modelName);
            var response = await cache.RemoveAsync(objectName);
            // Only NotFound is turned into an exception; any other result code is treated as
            // success.
            if (response.Result == ServerResult.NotFound)
                throw new ObjectNotFoundException("delete", objectName);
            return;
        }

        public async Task DeleteSharedDataObjectsForModel(string userName, string orgExtId, string deploymentExtId, string modelName)
        {
            // Clears the whole namespace in one call; an empty namespace is not an error.
            var cache = GetCache(userName, orgExtId, deploymentExtId, modelName);
            await cache.ClearAsync();

            return;
        }

        /// <summary>
        /// Returns one entry per loaded module and then one for the global namespace, so a
        /// deployment with 3 modules yields 4 entries; the work is synchronous and wrapped in a
        /// completed task.
        /// </summary>
        public Task<List<SharedDataMetadataForNamespace>> GetAllSharedDataObjectMetadata(string userName, string orgExtId, string deploymentExtId)
        {
            // Get the current deployment with module info
            var deployment = GetDeploymentWithModules(userName, orgExtId, deploymentExtId);
            var modules = deployment.Modules;
            var sharedDataMetadataModuleList = new List<SharedDataMetadataForNamespace>();
            // Loop through list of modules that exist
            foreach (var module in modules)
            {
                // Add shared data metadata for the namespace
                var sharedDataMetadataModule = GetSharedDataMetadataForNamespace(userName, orgExtId, deploymentExtId, module.Name);
                sharedDataMetadataModuleList.Add(sharedDataMetadataModule);
            }
            // Also return metadata for the global namespace
            var sharedDataMetadataGlobalModule = GetSharedDataMetadataForNamespace(userName, orgExtId, deploymentExtId, GlobalSharedDataNamespacePlaceholder);
            sharedDataMetadataModuleList.Add(sharedDataMetadataGlobalModule);
            return Task.FromResult(sharedDataMetadataModuleList);
        }

        public async Task<byte[]> GetSharedDataObject(string userName, string orgExtId, string deploymentExtId, string modelName, string objectName)
        {
            var cache = GetCache(userName, orgExtId, deploymentExtId, modelName);
            var response = await cache.ReadAsync(objectName);
            if (response.Result == ServerResult.NotFound)
                throw new ObjectNotFoundException("read", objectName);
            return response.Value;
        }

        public Task<List<SharedDataObjectWithName>> GetSharedDataObjectsForNamespace(string userName, string orgExtId, string deploymentExtId, string modelName)
        {
            var cache = GetCache(userName, orgExtId, deploymentExtId, modelName);
            var results = new List<SharedDataObjectWithName>();
            // Keys are listed first and each is then read separately, so an object removed between
            // the two steps is skipped rather than failing the call.
            var objectNames = cache.QueryObjects().SelectKeys(cache);
            foreach (var objectName in objectNames)
            {
                var response = cache.Read(objectName);
                if (response.Result == ServerResult.Retrieved)
                {
                    var sharedDataObject = new SharedDataObjectWithName(objectName, response.Value);
                    results.Add(sharedDataObject);
                }
            }
            return Task.FromResult(results);
        }

        public async Task UpdateSharedDataObjectJSON(string userName, string orgExtId, string deploymentExtId, string modelName, string objectName, byte[] objectData)
        {
            var cache = GetCache(userName, orgExtId, deploymentExtId, modelName);
            // UpdateAsync only replaces an existing object; objectData is stored as given and is
            // not parsed as JSON here.
            var response = await cache.UpdateAsync(objectName, objectData);
            if (response.Result == ServerResult.NotFound)
                throw new ObjectNotFoundException("update", objectName);
            return;
        }

        public void InvalidateCache(string orgExtId, string deploymentExtId, string modelName)
        {
            // Drops only the dictionary entry, so the next GetCache for this key builds a fresh
            // cache from the deployment's current connection string.
            s_caches.TryRemove((orgExtId, deploymentExtId, modelName), out _);
        }
        // ******************************
        // Private Methods
        // ******************************
        private GridConnection GetGridConnection(string userName, string orgExtId, string deploymentExtId)
        {
            var ext = new ExternalDeploymentKey(orgExtId, deploymentExtId);
            var deploymentService = new Deployment.DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, ext);
            return GridConnection.Connect(deployment.AldatorConnectionString);
        }

        private Cache<string, byte[]> GetCache(string userName, string orgExtId, string deploymentExtId, string modelName)
        {
            var ext = new ExternalDeploymentKey(orgExtId, deploymentExtId);
            // The deployment is looked up with the user name on every call, before s_caches is
            // consulted; only a cache miss uses its connection string.
            var deploymentService = new Deployment.DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, ext);
            // The key holds no user name, so all users of one deployment share a cache; under
            // concurrent first use GetOrAdd may run the factory more than once but keeps one
            // result.
            var cache = s_caches.GetOrAdd((orgExtId, deploymentExtId, modelName), cache =>
            {
                var connection = GridConnection.Connect(deployment.AldatorConnectionString);
                // For example, module "Sales" maps to "__aldator_Sales_shared_data", while the
                // placeholder maps to "__aldator_shared_data".
                var cacheName = modelName == GlobalSharedDataNamespacePlaceholder ? "__aldator_shared_data" : $"__aldator_{modelName}_shared_data";
                return new CacheBuilder<string, byte[]>(cacheName, connection).SetClientCache("none", 0).Build();
                
            });
            return cache;
        }

        private DataLayer.EfClasses.Deployment GetDeploymentWithModules(string userName, string orgExtId, string deploymentExtId)
        {
            var ext = new ExternalDeploymentKey(orgExtId, deploymentExtId);
            var deploymentService = new Deployment.DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, ext);
            // Explicitly loads the Modules collection through Entity Framework so callers can
            // enumerate the deployment's modules.
            _context.Entry(deployment).Collection(d => d.Modules).Load();
            return deployment;
        }

        private SharedDataMetadataForNamespace GetSharedDataMetadataForNamespace(string userName, string orgExtId, string deploymentExtId, string modelName)
        {
            var cache = GetCache(userName, orgExtId, deploymentExtId, modelName);
            var objectNames = cache.QueryObjects().SelectKeys(cache);
            var sharedDataMetadataList = new List<SharedDataObjectMetadata>();
            foreach (var objectName in objectNames)
            {
                var objectMetadataResponse = cache.GetMetadata(objectName);
                var objectResponse = cache.Read(objectName);
                // Each object is read in full only to test whether it parses as JSON.
                bool validJson = IsValidJson(objectResponse.Value);
                // An ObjectSize of 3072 gives 3.0; the division by 1024.0 keeps fractions, so 512
                // gives 0.5.
                var objectSizeInKB = objectMetadataResponse.Value.ObjectSize / 1024.0;
                var sharedDataObject = new SharedDataObjectMetadata(objectName, objectSizeInKB, objectMetadataResponse.Value.CreateTime, validJson);
                sharedDataMetadataList.Add(sharedDataObject);
            }
            return new SharedDataMetadataForNamespace(modelName, sharedDataMetadataList);
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and lets System.Text.Json parse the text; any exception,
        /// including one from a null array or from invalid UTF-8 that yields bad text, returns
        /// false.
        /// </summary>
        public static bool IsValidJson(byte[] byteArray)
        {
            try
            {
                string jsonString = System.Text.Encoding.UTF8.GetString(byteArray);
                System.Text.Json.JsonDocument.Parse(jsonString);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
