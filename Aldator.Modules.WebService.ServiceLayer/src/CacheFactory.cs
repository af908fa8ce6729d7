namespace Aldator.Modules.WebService.ServiceLayer;

using Aldator.Client;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public static class CacheFactory<TKey, TValue>
{
    private static readonly Dictionary<(string, string), Cache<TKey, TValue>> _cacheLookup =
        new Dictionary<(string, string), Cache<TKey, TValue>>();

    /// <summary>
    /// Default cache builder function.
    /// </summary>
    /// <param name="gridConnection"></param>
    /// <param name="cacheName"></param>
    /// <returns></returns>
    private static Cache<TKey, TValue> DefaultBuildCache(GridConnection gridConnection, string cacheName) => new CacheBuilder<TKey, TValue>(cacheName, gridConnection).Build();

    /// <summary>
    /// Provides an cache connection in a common and safe way. 
    /// Uses a default cache builder function with no user properties set.
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="cacheName"></param>
    /// <returns></returns>
    public static Task<Cache<TKey, TValue>> GetCacheAsync(string connectionString, string cacheName) => GetCacheAsync(connectionString, cacheName, DefaultBuildCache);

    /// <summary>
    ///  Provides an cache connection in a common and safe way. 
    ///  Allows for a custom cache builder function 
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="cacheName"></param>
    /// <param name="cacheBuilderFunc"></param>
    /// <returns></returns>
    /// <exception cref="System.ArgumentException"></exception>
    /// <exception cref="AldatorServiceUnavailableException"></exception>
    public static async Task<Cache<TKey, TValue>> GetCacheAsync(string connectionString, string cacheName, Func<GridConnection, string, Cache<TKey, TValue>> cacheBuilderFunc)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new AldatorServiceUnavailableException($"Connection string not set for {cacheName}");
        }

        if (string.IsNullOrWhiteSpace(cacheName))
        {
            throw new System.ArgumentException("cache name cannot be null or empty");
        }

        // Use cache connection if it already exists
        Cache<TKey, TValue> cache = null;
        lock (_cacheLookup)
        {
            if (_cacheLookup.TryGetValue((connectionString, cacheName), out cache))
            {
                return cache;
            }
        }

        // connect
        var gridConnectionTask = GridConnection.ConnectAsync(connectionString);
        var timeoutTask = Task.Delay(CacheFactoryOptions.ConnectTimeoutMs);
        if (await Task.WhenAny(gridConnectionTask, timeoutTask) == timeoutTask)
        {
            throw new AldatorServiceUnavailableException($"Failed to connect to after {CacheFactoryOptions.ConnectTimeoutMs / 1000} seconds ({connectionString}).");
        }
        var gridConnection = await gridConnectionTask;

        // build & put in cache
        lock (_cacheLookup)
        {
            // build this only if still needed (another task may have won the race)
            if (!_cacheLookup.TryGetValue((connectionString, cacheName), out cache))
            {
                cache = cacheBuilderFunc(gridConnection, cacheName);
                _cacheLookup.Add((connectionString, cacheName), cache);
            }
        }

        return cache;
    }

    /// <summary>
    /// Synchronous version to support caches in modules
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="cacheName"></param>
    /// <param name="cacheBuilderFunc"></param>
    /// <returns></returns>
    /// <exception cref="System.ArgumentException"></exception>
    /// <exception cref="AldatorServiceUnavailableException"></exception>
    public static Cache<TKey, TValue> GetCache(string connectionString, string cacheName, Func<GridConnection, string, Cache<TKey, TValue>> cacheBuilderFunc)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new AldatorServiceUnavailableException($"Connection string not set for {cacheName}");
        }

        if (string.IsNullOrWhiteSpace(cacheName))
        {
            throw new System.ArgumentException("cache name cannot be null or empty");
        }

        // Use cache connection if it already exists
        Cache<TKey, TValue> cache = null;
        lock (_cacheLookup)
        {
            if (_cacheLookup.TryGetValue((connectionString, cacheName), out cache))
            {
                return cache;
            }
        }

        // connect
        var gridConnection = GridConnection.Connect(connectionString);
        // build & put in cache
        lock (_cacheLookup)
        {
            // build this only if still needed (another task may have won the race)
            if (!_cacheLookup.TryGetValue((connectionString, cacheName), out cache))
            {
                cache = cacheBuilderFunc(gridConnection, cacheName);
                _cacheLookup.Add((connectionString, cacheName), cache);
            }
        }

        return cache;
    }
}
