/*
 * Identifies a statistics entity by name, type and language, and keeps a list of such entries
 * under one grid cache key. Adding either creates the list with the new entry or takes the key's
 * exclusive lock, appends the entry if absent and writes back while releasing the lock; removal
 * locks, removes if present and writes back, or just releases. Ordinal value equality on all three
 * strings, with a matching hash code, is what the list's Contains and Remove calls rely on.
 */
using System.Text.Json.Serialization;
using Aldator.Client;

namespace Aldator.Modules.Common;

[Serializable()]
public class StatsMetadata
{
    [JsonPropertyName("entityName")]
    public string EntityName { get; private set; }

    [JsonPropertyName("entityType")]
    public string EntityType { get; private set; }

    [JsonPropertyName("language")]
    public string Language { get; private set; }

    public StatsMetadata(string entityName, string entityType, string language)
    {
        this.EntityName = entityName;
        this.EntityType = entityType;
        this.Language = language;
    }

    /// <summary>
    /// Each call builds a new cache client over the same namespace and key with camel-case JSON, so
    /// entries accumulate in the grid, not in this process.
    /// </summary>
    public static async Task AddStatsMetadataAsync(GridConnection conn, StatsMetadata md)
    {
        var cache = new CacheBuilder<string, List<StatsMetadata>>(Constants.StatsMetadataNamespace, conn)
                                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<List<StatsMetadata>>)
                                .Build();

        // If the key is absent, the factory's one-item list is stored and nothing is locked;
        // otherwise the existing list comes back locked, and its token must reach the update to
        // release it.
        var resp = await cache.ReadExclusiveOrAddAsync(Constants.StatsMetadataKey, () => { return new List<StatsMetadata>() { md }; });
        if (resp.Result == ServerResult.Added)
            return;
        if (resp.Result == ServerResult.Retrieved)
        {
            var val = resp.Value;
            if (val == null)
                throw new Exception($"Unexpected result: stats metadata should not be null");
            // A duplicate is not appended, but the update still runs so the exclusive lock is
            // released.
            if (!val.Contains(md))
            {
                val.Add(md);
            }
            var updateResp = await cache.UpdateAndReleaseExclusiveAsync(Constants.StatsMetadataKey, val, resp.LockToken);
            if (updateResp.Result != ServerResult.Updated)
                throw new Exception($"Unexpected result updating stats metadata for {md.EntityName}: {updateResp.Result}");
        }
        else
        {
            // Any result other than Added or Retrieved throws, and no lock token is used.
            throw new Exception($"Unexpected result accessing stats metadata for {md.EntityName}: {resp.Result}");
        }
    }

    /// <summary>
    /// Returns silently when the key is not retrieved; when it is, the lock is released in both
    /// branches, either by the update or explicitly.
    /// </summary>
    public static async Task RemoveStatsMetadata(GridConnection conn, StatsMetadata md)
    {
        var cache = new CacheBuilder<string, List<StatsMetadata>>(Constants.StatsMetadataNamespace, conn)
                                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<List<StatsMetadata>>)
                                .Build();

        // Query the grid. Value may be null.
        var getResponse = await cache.ReadExclusiveAsync(Constants.StatsMetadataKey);

        if (getResponse.Result == ServerResult.Retrieved)
        {
            // Update the metadata if needed.
            var val = getResponse.Value;
            if (val != null && val.Contains(md))
            {
                val.Remove(md);
                await cache.UpdateAndReleaseExclusiveAsync(Constants.StatsMetadataKey, val, getResponse.LockToken);
            }
            else
            {
                await cache.ReleaseExclusiveLockAsync(Constants.StatsMetadataKey, getResponse.LockToken);
            }
        }
    }

    /// <summary>
    /// Folds the three string hashes with seed 17 and multiplier 23, so entries equal under Equals
    /// hash alike; string hashing is ordinal, matching the ordinal comparisons.
    /// </summary>
    public override int GetHashCode()
    {
        return (((17 * 23) + EntityName.GetHashCode())
                        * 23 + EntityType.GetHashCode()) * 23 + Language.GetHashCode();
    }

    /// <summary>
    /// The exact type check excludes subclasses; ordinal comparison makes "Foo" and "foo" distinct
    /// entries.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj == null)
            return false;
        if (obj.GetType() != this.GetType())
            return false;
        var p = obj as StatsMetadata;
        if (p == null)
            return false;

        if ((string.CompareOrdinal(p.EntityName, this.EntityName) == 0) &&
           (string.CompareOrdinal(p.EntityType, this.EntityType) == 0) &&
           (string.CompareOrdinal(p.Language, this.Language) == 0))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Typed overload with the same three ordinal comparisons but without the exact-type check.
    /// </summary>
    public bool Equals(StatsMetadata? sm)
    {
        if (sm == null)
            return false;

        if ((string.CompareOrdinal(sm.EntityName, this.EntityName) == 0) &&
           (string.CompareOrdinal(sm.EntityType, this.EntityType) == 0) &&
           (string.CompareOrdinal(sm.Language, this.Language) == 0))
        {
            return true;
        }

        return false;
    }
}
