using System;

namespace Aldator.Client
{
    /// <summary>
    /// Defines how a read operation should proceed returning remote data.
    /// With optional peek mode where an item is returned regardless of locking.
    /// </summary>
    public struct ReadOptions
    {
        /// <summary>
        /// Read policy dictating if the read operation shall consider geo server,
        /// and how the remote value is retrieved if already replicated.
        /// </summary>
        public GeoServerReadMode GeoServerReadMode { get; set; }

        /// <summary>
        /// Hint to the client if the current value of the item shall be cached
        /// and used for subsequent reads.
        /// </summary>
        public ClientCacheUsage ClientCacheUsage { get; set; }

        /// <summary>
        /// This parameter is no longer used. Ignored if set.
        /// </summary>
        public VersionToken FastReadVersion { get; set; }

        /// <summary>
        /// This parameter is no longer used. Ignored if set.
        /// </summary>
        public TimeSpan CoherencyInterval { get; set; }

        /// <summary>
        /// Constructs a <see cref="ReadOptions"/> object based on the provided client cache usage and geo server read mode with the default fast read version and coherency interval.
        /// Note that the remaining parameters have no functional effect currently and are ignored.
        /// </summary>
        /// <param name="clientCacheUsage">Indicates to the client if the current value of the item shall be cached, and used for subsequent reads.</param>
        /// <param name="geoServerReadMode">Read policy dictating if the read operation shall consider the geo server, and how the remote value is retrieved if already replicated.</param>
        public ReadOptions(ClientCacheUsage clientCacheUsage, GeoServerReadMode geoServerReadMode)
        {
            this.ClientCacheUsage = clientCacheUsage;
            this.GeoServerReadMode = geoServerReadMode;
            this.FastReadVersion = VersionToken.Empty;
            this.CoherencyInterval = TimeSpan.Zero;
        }

        /// <summary>
        /// Constructs a <see cref="ReadOptions"/> object based on the provided client cache usage, geo server read mode, fast read version, and with the default coherency interval.
        /// Note that the remaining parameters have no functional effect currently and are ignored.
        /// </summary>
        /// <param name="clientCacheUsage">Indicates to the client if the current value of the item shall be cached, and used for subsequent reads.</param>
        /// <param name="geoServerReadMode">Read policy dictating if the read operation shall consider the geo server, and how the remote value is retrieved if already replicated.</param>
        /// <param name="fastReadVersion">The minimum version of the item that is acceptable in the fast read process.</param>
        public ReadOptions(ClientCacheUsage clientCacheUsage, GeoServerReadMode geoServerReadMode, VersionToken fastReadVersion)
        {
            this.ClientCacheUsage = clientCacheUsage;
            this.GeoServerReadMode = geoServerReadMode;
            this.FastReadVersion = fastReadVersion;
            this.CoherencyInterval = TimeSpan.Zero;
        }

        /// <summary>
        /// Constructs a <see cref="ReadOptions"/> object based on the provided client cache usage, geo server read mode, fast read version, and coherency interval.
        /// Note that the remaining parameters have no functional effect currently and are ignored.
        /// </summary>
        /// <param name="clientCacheUsage">Indicates to the client if the current value of the item shall be cached, and used for subsequent reads.</param>
        /// <param name="geoServerReadMode">Read policy dictating if the read operation shall consider the geo server, and how the remote value is retrieved if already replicated.</param>
        /// <param name="fastReadVersion">The minimum version of the item that is acceptable in the fast read process.</param>
        /// <param name="coherencyInterval">The time period in the fast read process during which a read to the new principal shall return appropriate data.</param>
        public ReadOptions(ClientCacheUsage clientCacheUsage, GeoServerReadMode geoServerReadMode, VersionToken fastReadVersion, TimeSpan coherencyInterval)
        {
            this.ClientCacheUsage = clientCacheUsage;
            this.GeoServerReadMode = geoServerReadMode;
            this.FastReadVersion = fastReadVersion;
            this.CoherencyInterval = coherencyInterval;
        }
    }
}
