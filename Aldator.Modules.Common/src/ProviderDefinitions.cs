/*
 * Hands out one definitions cache per connection string for each provider kind, alert or
 * persistence, each in its own namespace with a small LRU client cache; repeated calls with the
 * same connection string get the same instance.
 */
using System;
using Aldator.Client;
using System.Collections.Concurrent;

namespace Aldator.Modules.Common
{
    public static class ProviderDefinitions
    {
        /// <summary>
        /// Keyed by connection string, so separate GridConnection objects with equal strings share
        /// one cache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Cache<string, string>> _providerCachesByConn = new();
        private static readonly ConcurrentDictionary<string, Cache<string, string>> _alertProviderCachesByConn = new();

        public static Cache<string, string> GetCache(GridConnection conn, ProviderType providerType)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn), "GridConnection cannot be null.");
            }
            
            switch (providerType)
            {
                case ProviderType.Alert:
                    return _alertProviderCachesByConn.GetOrAdd(conn.ConnectionString,
                        new CacheBuilder<string, string>(Constants.AlertProviderDefinitionNamespace, conn)
                            .SetClientCache("LRU", 10)
                            .Build());
                case ProviderType.Persistence:
                    return _providerCachesByConn.GetOrAdd(conn.ConnectionString,
                        new CacheBuilder<string, string>(Constants.PersistenceProviderDefinitionNamespace, conn)
                            .SetClientCache("LRU", 10)
                            .Build());
                // Any other enum value, including an undefined cast, throws before any cache is
                // built.
                default:
                    throw new ArgumentException("Unsupported provider type");
            }
        }
    }
}
