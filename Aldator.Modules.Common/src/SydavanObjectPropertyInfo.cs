using Aldator.Client;
using System.Collections.Concurrent;

namespace Aldator.Modules.Common;

/// <summary>
/// Stores and retrieves property information for a Aldator StateServer object.
/// </summary>
public static class SydavanObjectPropertyInfo
{
    private static readonly ConcurrentDictionary<string, Cache<string, Dictionary<string, string>>> _propInfoCachesByConn = new ConcurrentDictionary<string, Cache<string, Dictionary<string, string>>>();

    /// <summary>
    /// Returns a cache containing property information for widgets loaded on the grid.
    /// </summary>
    /// <param name="conn">The grid connection whose associated cache is to be returned.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static Cache<string, Dictionary<string, string>> GetCache(GridConnection conn)
    {
        if (conn == null)
            throw new ArgumentNullException(nameof(conn), "GridConnection cannot be null.");

        return _propInfoCachesByConn.GetOrAdd(conn.ConnectionString + "_widget", new CacheBuilder<string, Dictionary<string, string>>(Constants.WidgetMetadataNamespace, conn)
            .SetSerialization(DefaultModuleSerialization.Serialize, DefaultModuleSerialization.Deserialize<Dictionary<string, string>>)
            .SetClientCache("LRU", 5)
            .Build());
    }

    /// <summary>
    /// Returns a cache containing property information for CSV initialization datasets.
    /// </summary>
    /// <param name="conn">The grid connection whose associated cache is to be returned.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static Cache<string, Dictionary<string, string>> GetCsvInitCache(GridConnection conn)
    {
        if (conn == null)
            throw new ArgumentNullException(nameof(conn), "GridConnection cannot be null.");

        return _propInfoCachesByConn.GetOrAdd(conn.ConnectionString + "_csv", new CacheBuilder<string, Dictionary<string, string>>(Constants.CsvPropertyInfoNamespace, conn)
            .SetSerialization(DefaultModuleSerialization.Serialize, DefaultModuleSerialization.Deserialize<Dictionary<string, string>>)
            .SetClientCache("LRU", 5)
            .Build());
    }
}
