using System;

namespace Aldator.Client.Config
{
    /// <summary>
    /// Settings of a cache as read from configuration; CacheBuilder applies them through its
    /// setters. The text settings are parsed there.
    /// </summary>
    internal class CacheConfig
    {
        public int ExclusiveLockRetryIntervalMS { get; set; } = 5;

        public TimeSpan Timeout { get; set; } = TimeSpan.Zero;

        public string TimeoutType { get; set; } = "Sliding";

        public long NetworkCacheSizeBytes { get; set; } = 0;

        public string ClientCacheEviction { get; set; } = "LRU";

        public int ClientCacheCapacity { get; set; } = 1000;

        public int ClientCachePartitions { get; set; } = 0;

        public TimeSpan CoherencyInterval { get; set; } = TimeSpan.Zero;

        public TimeSpan BackingStoreEventInterval { get; set; } = TimeSpan.Zero;

        public string BackingStoreMode { get; set; } = "None";

        public string PreemptionPriority { get; set; } = "Normal";

        public int KeystringCacheSize { get; set; } = 0;

        public string RemoteStores { get; set; } = string.Empty;

        public GeoServerPushPolicy GeoServerPushPolicy { get; set; } = GeoServerPushPolicy.Disabled;

        public GeoServerPullPolicy GeoServerPullPolicy { get; set; } = GeoServerPullPolicy.Disabled;

        public GeoServerCoherencyPolicy GeoServerCoherencyPolicy { get; set; } = GeoServerCoherencyPolicy.NoAutoRefresh;

        public TimeSpan GeoServerCoherencyInterval { get; set; } = TimeSpan.Zero;
    }
}
