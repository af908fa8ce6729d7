/*
 * Hands out one grid-backed cache of ModuleAiMetadata per connection string, creating it on the
 * first request and returning that same instance on later calls.
 */
using System.Collections.Concurrent;
using Aldator.Client;

namespace Aldator.Modules.Common;

public static class ModuleAiMetadataStatics
{
    private static readonly ConcurrentDictionary<string, Cache<string, ModuleAiMetadata>>
        _aiMetadataCachesByConn = new();
    public static Cache<string, ModuleAiMetadata> GetCache(GridConnection conn)
    {
        if (conn == null)
            throw new ArgumentNullException(nameof(conn), "GridConnection cannot be null.");
        // Connections with equal connection strings share one cache, whose values go through
        // camel-case JSON and a client-side cache set to "LRU".
        return _aiMetadataCachesByConn.GetOrAdd(conn.ConnectionString ?? "", new CacheBuilder<string, ModuleAiMetadata>(Constants.moduleAiMetadataNamespace, conn)
            .SetSerialization(CamelCaseJsonSerialization.Serialize<ModuleAiMetadata>, CamelCaseJsonSerialization.Deserialize<ModuleAiMetadata>)
            .SetClientCache("LRU", 5)
            .Build());
    }
}
