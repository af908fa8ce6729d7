using Newtonsoft.Json;
using Aldator.Client;
using Aldator.Client.QuerySupport;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeploymentEntity = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer;

/// <summary>
/// service associated with a specific database table
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class DeploymentCrudService<T>: IDeploymentCrudService<T> where T: class
{
    private readonly DeploymentService _deploymentService;
    private static readonly JsonSerializer _serializer = new JsonSerializer();
    private static readonly UTF8Encoding UTF8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    protected abstract string CacheName { get; }

    /// <summary>
    /// Return key for given item.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    protected abstract string GetKeyForItem(T item);

    /// <summary>
    /// constructor for DeploymentCrudService
    /// </summary>
    /// <param name="deploymentService"></param>
    public DeploymentCrudService(DeploymentService deploymentService)
    {
        _deploymentService = deploymentService;
    }

    /// <summary>
    /// build cache for use with overload-allowing CacheFactory
    /// </summary>
    /// <param name="gridConnection"></param>
    /// <param name="cacheName"></param>
    /// <returns></returns>
    protected virtual Cache<string, T> BuildCache(GridConnection gridConnection, string cacheName)
        => new CacheBuilder<string, T>(cacheName, gridConnection)
            .SetSerialization(JsonSerialize, JsonDeserialize)
            .Build();

    /// <summary>
    /// Deserialize an object from a stream using Newtonsoft.Json
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public static T JsonDeserialize(Stream stream)
    {
        using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true))
        using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
            return _serializer.Deserialize<T>(jsonReader);
    }

    /// <summary>
    /// Serialize an object to a stream using Newtonsoft.Json
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="stream"></param>
    public static void JsonSerialize(T obj, Stream stream)
    {
        using (StreamWriter streamWriter = new StreamWriter(stream, UTF8NoBom, bufferSize: 1024, leaveOpen: true))
        using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter))
        {
            _serializer.Serialize(jsonWriter, obj);
            jsonWriter.Flush();
        }
    }

    /// <summary>
    /// Add object to cache. This operations succeeds if the object is not in the cache. Returns false if the object
    /// is already in the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="orgName"></param>
    /// <param name="deploymentName"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool Add(string userName, string orgName, string deploymentName, T item)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

        return Add(deployment, item);
    }

    /// <summary>
    /// Add object to cache. This operations succeeds if the object is not in the cache. Returns false if the object
    /// is already in the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool Add(string userName, ExternalDeploymentKey externalDeploymentKey, T item)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return Add(deployment, item);
    }

    /// <summary>
    /// Add object to cache. This operations succeeds if the object is not in the cache. Returns false if the object
    /// is already in the cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool Add(DeploymentEntity deployment, T item)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        if (item == null)
            throw new ArgumentNullException(nameof(item));

        var cache = CacheFactory<string, T>.GetCache(deployment.AldatorConnectionString, CacheName, BuildCache);

        var addResponse = cache.Add(GetKeyForItem(item), item);

        if (addResponse.Result == ServerResult.AlreadyExistsError)
            return false;

        if (addResponse.Result == ServerResult.Added)
            return true;

        throw new ApplicationException($"unexpected response from AldaTor service: {addResponse.Result}");
    }

    /// <summary>
    /// Add object to cache. This operations succeeds if the object is not in the cache. Returns false if the object
    /// is already in the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="orgName"></param>
    /// <param name="deploymentName"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public Task<bool> AddAsync(string userName, string orgName, string deploymentName, T item)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

        return AddAsync(deployment, item);
    }

    /// <summary>
    /// Add object to cache. This operations succeeds if the object is not in the cache. Returns false if the object
    /// is already in the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public Task<bool> AddAsync(string userName, ExternalDeploymentKey externalDeploymentKey, T item)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return AddAsync(deployment, item);
    }

    /// <summary>
    /// Add object to cache. This operations succeeds if the object is not in the cache. Returns false if the object
    /// is already in the cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public async Task<bool> AddAsync(DeploymentEntity deployment, T item)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        if (item == null)
            throw new ArgumentNullException(nameof(item));

        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);

        var addResponse = await cache.AddAsync(GetKeyForItem(item), item);

        if (addResponse.Result == ServerResult.AlreadyExistsError)
            return false;

        if (addResponse.Result == ServerResult.Added)
            return true;

        throw new ApplicationException($"unexpected response from AldaTor service: {addResponse.Result}");
    }

    /// <summary>
    /// Get object from cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="orgName"></param>
    /// <param name="deploymentName"></param>
    /// <param name="itemName"></param>
    /// <returns></returns>
    public Task<T> GetAsync(string userName, string orgName, string deploymentName, string itemName)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

        return GetAsync(deployment, itemName);
    }

    /// <summary>
    /// Get object from cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <param name="itemName"></param>
    /// <returns></returns>
    public Task<T> GetAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string itemName)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return GetAsync(deployment, itemName);
    }

    public async Task<T> GetAsync(DeploymentEntity deployment, string itemName)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        if (string.IsNullOrEmpty(itemName))
            throw new ArgumentException("itemName cannot be blank", nameof(itemName));

        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);

        var readResponse = await cache.ReadAsync(itemName);

        if (readResponse.Result == ServerResult.Retrieved)
            return readResponse.Value;

        if (readResponse.Result == ServerResult.NotFound)
            return default;

        throw new ApplicationException($"unexpected response from AldaTor service: {readResponse.Result}");
    }

    /// <summary>
    /// Get object from cache.
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="itemName"></param>
    /// <returns></returns>
    public async Task<T> GetAsync(string connectionString, string itemName)
    {
        if (string.IsNullOrEmpty(connectionString))
            throw new ArgumentNullException(nameof(connectionString));

        if (string.IsNullOrEmpty(itemName))
            throw new ArgumentException("itemName cannot be blank", nameof(itemName));

        var cache = await CacheFactory<string, T>.GetCacheAsync(connectionString, CacheName, BuildCache);

        var readResponse = await cache.ReadAsync(itemName);

        if (readResponse.Result == ServerResult.Retrieved)
            return readResponse.Value;

        if (readResponse.Result == ServerResult.NotFound)
            return default;

        throw new ApplicationException($"unexpected response from AldaTor service: {readResponse.Result}");
    }

    /// <summary>
    /// Get all objects from cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="orgName"></param>
    /// <param name="deploymentName"></param>
    /// <returns></returns>
    public Task<IEnumerable<T>> GetAllAsync(string userName, string orgName, string deploymentName)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

        return GetAllAsync(deployment);
    }

    /// <summary>
    /// Get all objects from cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <returns></returns>
    public Task<IEnumerable<T>> GetAllAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return GetAllAsync(deployment);
    }

    /// <summary>
    /// Get all objects from cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <returns></returns>
    public async Task<IEnumerable<T>> GetAllAsync(DeploymentEntity deployment)
    {
        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);

        var result = cache.QueryObjects().ToList();

        return result;
    }

    /// <summary>
    /// Get all objects from cache.
    /// </summary>
    /// <param name="connectionString"></param>
    /// <returns></returns>
    public async Task<IEnumerable<T>> GetAllAsync(string connectionString)
    {
        var cache = await CacheFactory<string, T>.GetCacheAsync(connectionString, CacheName, BuildCache);

        var result = cache?.QueryObjects().ToList();

        return result ?? Enumerable.Empty<T>();
    }

    /// <summary>
    /// Get all keys from the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="orgName"></param>
    /// <param name="deploymentName"></param>
    /// <returns></returns>
    public Task<IEnumerable<string>> GetKeysAsync(string userName, string orgName, string deploymentName)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

        return GetKeysAsync(deployment);
    }

    /// <summary>
    /// Get all keys from the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <returns></returns>
    public Task<IEnumerable<string>> GetKeysAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return GetKeysAsync(deployment);
    }

    /// <summary>
    /// Get all keys from the cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <returns></returns>
    public async Task<IEnumerable<string>> GetKeysAsync(DeploymentEntity deployment)
    {
        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);

        var result = cache.QueryObjects().SelectKeys(cache);

        return result;
    }

    /// <summary>
    /// Update object in cache. Only succeeds if the object is already in the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="orgName"></param>
    /// <param name="deploymentName"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public Task<bool> UpdateAsync(string userName, string orgName, string deploymentName, T item)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

        return UpdateAsync(deployment, item);
    }

    /// <summary>
    /// Update object in cache. Only succeeds if the object is already in the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public Task<bool> UpdateAsync(string userName, ExternalDeploymentKey externalDeploymentKey, T item)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return UpdateAsync(deployment, item);
    }

    /// <summary>
    /// Update object in cache. Only succeeds if the object is already in the cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public async Task<bool> UpdateAsync(DeploymentEntity deployment, T item)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        if (item == null)
            throw new ArgumentNullException(nameof(item));

        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);

        var updateResponse = await cache.UpdateAsync(GetKeyForItem(item), item);

        if (updateResponse.Result == ServerResult.Updated)
            return true;

        if (updateResponse.Result == ServerResult.NotFound)
            return false;

        throw new ApplicationException($"unexpected response from AldaTor service: {updateResponse.Result}");
    }

    /// <summary>
    /// Add or update object in cache. Always succeeds if the object is already in the cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public Task<bool> AddOrUpdateAsync(string userName, ExternalDeploymentKey externalDeploymentKey, T item)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return AddOrUpdateAsync(deployment, item);
    }

    /// <summary>
    /// Add or update object in cache. Always succeeds if the object is already in the cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public async Task<bool> AddOrUpdateAsync(DeploymentEntity deployment, T item)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        if (item == null)
            throw new ArgumentNullException(nameof(item));

        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);

        var addOrUpdateResponse = await cache.AddOrUpdateAsync(GetKeyForItem(item), item);

        if (addOrUpdateResponse.Result == ServerResult.Updated || addOrUpdateResponse.Result == ServerResult.Added)
            return true;

        throw new ApplicationException($"unexpected response from AldaTor service for add/update operation: {addOrUpdateResponse.Result}");
    }

    /// <summary>
    /// Add or update object in cache. Always succeeds if the object is already in the cache.
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public async Task<bool> AddOrUpdateAsync(string connectionString, T item)
    {
        if (string.IsNullOrEmpty(connectionString))
            throw new ArgumentNullException(nameof(connectionString));

        if (item == null)
            throw new ArgumentNullException(nameof(item));

        var cache = await CacheFactory<string, T>.GetCacheAsync(connectionString, CacheName, BuildCache);

        var addOrUpdateResponse = await cache.AddOrUpdateAsync(GetKeyForItem(item), item);

        if (addOrUpdateResponse.Result == ServerResult.Updated || addOrUpdateResponse.Result == ServerResult.Added)
            return true;

        throw new ApplicationException($"unexpected response from AldaTor service for add/update operation: {addOrUpdateResponse.Result}");
    }

    /// <summary>
    /// Add or update object in cache. Always succeeds if the object is already in the cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool AddOrUpdate(DeploymentEntity deployment, T item)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        if (item == null)
            throw new ArgumentNullException(nameof(item));

        var cache = CacheFactory<string, T>.GetCache(deployment.AldatorConnectionString, CacheName, BuildCache);

        var addOrUpdateResponse = cache.AddOrUpdate(GetKeyForItem(item), item);

        if (addOrUpdateResponse.Result == ServerResult.Updated || addOrUpdateResponse.Result == ServerResult.Added)
            return true;

        throw new ApplicationException($"unexpected response from AldaTor service for add/update operation: {addOrUpdateResponse.Result}");
    }

    /// <summary>
    /// Remove object in cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="orgName"></param>
    /// <param name="deploymentName"></param>
    /// <param name="itemName"></param>
    /// <returns></returns>
    public Task<bool> RemoveAsync(string userName, string orgName, string deploymentName, string itemName)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

        return RemoveAsync(deployment, itemName);
    }

    /// <summary>
    /// Remove object in cache.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="externalDeploymentKey"></param>
    /// <param name="itemName"></param>
    /// <returns></returns>
    public Task<bool> RemoveAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string itemName)
    {
        var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

        return RemoveAsync(deployment, itemName);
    }

    /// <summary>
    /// Remove object in cache.
    /// </summary>
    /// <param name="deployment"></param>
    /// <param name="itemName"></param>
    /// <returns></returns>
    public async Task<bool> RemoveAsync(DeploymentEntity deployment, string itemName)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        if (string.IsNullOrEmpty(itemName))
            throw new ArgumentException("itemName cannot be blank", nameof(itemName));

        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);

        var removeResponse = await cache.RemoveAsync(itemName);

        if (removeResponse.Result == ServerResult.NotFound)
            return false;

        if (removeResponse.Result == ServerResult.Removed)
            return true;

        throw new ApplicationException($"Unexpected response from AldaTor service: {removeResponse.Result}");
    }

    /// <summary>
    /// Remove all entries associated with a deployment
    /// </summary>
    /// <param name="deployment"></param>
    /// <returns></returns>
    public async Task RemoveAllAsync(DeploymentEntity deployment)
    {
        if (deployment == null)
            throw new ArgumentNullException(nameof(deployment));

        var cache = await CacheFactory<string, T>.GetCacheAsync(deployment.AldatorConnectionString, CacheName, BuildCache);
            
        await cache.ClearAsync();
    }
}
