/*
 * Returns one provider-directory cache per connection string, holding lists of provider entries
 * stored as camel-case JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Aldator.Client;

namespace Aldator.Modules.Common
{
    public static class ProviderDirectory
    {
        private static readonly ConcurrentDictionary<string, Cache<string, List<ProviderDirectoryItem>>> _dirCachesByConn = new();

        public static Cache<string, List<ProviderDirectoryItem>> GetCache(GridConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn), "GridConnection cannot be null.");
            }
            
            // The builder argument runs on every call; if the connection string is already
            // present, the stored cache is returned and the new one is dropped.
            return _dirCachesByConn.GetOrAdd(conn.ConnectionString,
                new CacheBuilder<string, List<ProviderDirectoryItem>>(Constants.ProviderDirectoryNamespace, conn)
                    .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<List<ProviderDirectoryItem>>)
                    .SetClientCache("LRU", 1)
                    .Build());
        }
    }
}
