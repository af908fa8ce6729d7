/*
 * Collects every setting needed to open a typed cache client and then creates the cache from them
 * in one call. Each constructor checks the cache name or numeric ID and the grid connection, fills
 * a settings object (either default or bound from configuration) and passes it through Initialize,
 * which applies each value with the same setters callers use. Callers may then chain more setters,
 * each returning the builder. Serialization, key encoding, the write-through callback, logging and
 * the invocation grid are set only by those calls. Build gathers the object-policy values into a
 * create policy, works out the numeric cache ID and hands everything to the Cache constructor.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Aldator.Client.Config;
using Aldator.Client.InProc;
using Aldator.Client.KeyEncoding;
using Aldator.Client.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Aldator.Client
{
    /// <summary>
    /// Builds AldaTor Cache overrides.
    /// </summary>
    /// <typeparam name="TKey">Key type</typeparam>
    /// <typeparam name="TValue">Value type</typeparam>
    public class CacheBuilder<TKey, TValue>
    {
        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="cacheName">AldaTor cache name.</param>
        /// <param name="gridConnection">AldaTor Cache's grid connection instance.</param>
        public CacheBuilder(string cacheName, GridConnection gridConnection)
        {
            // The same checks appear in the configuration-based constructor, so a change to the
            // name rules has to be made in both places.
            if (String.IsNullOrEmpty(cacheName))
            {
                throw new ArgumentException("Cache name cannot be a null or zero-length string.", "cacheName");
            }
            // The limit counts characters, not encoded bytes: a 280-character name passes and a
            // 281-character name throws.
            if (cacheName.Length > 280)
            {
                throw new ArgumentException(String.Format("Cache name cannot exceed {0} characters.", 280), "cacheName");
            }
            if(gridConnection == null)
            {
                throw new ArgumentNullException("gridConnection");
            }
            // AppId keeps its default of 0 on this path, because Build derives the ID from the
            // name whenever Name is not null.
            Name = cacheName;
            // A new settings object carries its own defaults, so a builder made without
            // configuration starts from those values rather than from zeros.
            var config = new CacheConfig();
            Initialize(config, gridConnection);
        }

        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <param name="id">Grid-wide, unique AldaTor cache ID.</param>
        /// <param name="gridConnection">AldaTor Cache's grid connection instance.</param>
        public CacheBuilder(uint id, GridConnection gridConnection)
        {
            if (gridConnection == null)
            {
                throw new ArgumentNullException("gridConnection");
            }
            // A null Name tells Build to use AppId as given instead of deriving an ID from the
            // name.
            Name = null;
            AppId = id;
            var config = new CacheConfig();
            Initialize(config, gridConnection);
        }

        /// <summary>
        /// Create a new instance with the given configuration.
        /// </summary>
        /// <param name="cacheName">AldaTor cache name.</param>
        /// <param name="gridConnection">AldaTor Cache's grid connection instance.</param>
        /// <param name="config">Configuration to be used.</param>
        public CacheBuilder(string cacheName, GridConnection gridConnection, IConfiguration config)
        {
            if (String.IsNullOrEmpty(cacheName))
            {
                throw new ArgumentException("Cache name cannot be a null or zero-length string.", "cacheName");
            }
            if (cacheName.Length > 280)
            {
                throw new ArgumentException(String.Format("Cache name cannot exceed {0} characters.", 280), "cacheName");
            }
            if (gridConnection == null)
            {
                throw new ArgumentNullException("gridConnection");
            }
            Name = cacheName;
            // Binding happens before Initialize, so any value in the configuration that fails to
            // parse or convert throws from the constructor and no builder is returned.
            var cacheConfig = GetConfig(config);
            Initialize(cacheConfig, gridConnection);
        }

        /// <summary>
        /// Create a new instance with the given configuration.
        /// </summary>
        /// <param name="id">Grid-wide, unique AldaTor cache ID.</param>
        /// <param name="gridConnection">AldaTor Cache's grid connection instance.</param>
        /// <param name="config">Configuration to be used.</param>
        public CacheBuilder(uint id, GridConnection gridConnection, IConfiguration config)
        {
            if (gridConnection == null)
            {
                throw new ArgumentNullException("gridConnection");
            }
            Name = null;
            AppId = id;
            var cacheConfig = GetConfig(config);
            Initialize(cacheConfig, gridConnection);
        }

        /// <summary>
        /// Turns an IConfiguration into a settings object. Keys that do not appear in the
        /// configuration keep the settings object's defaults.
        /// </summary>
        private static CacheConfig GetConfig(IConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config", "config is null.");
            }
            CacheConfig cacheConfig = null;
            // This type of configuration cannot be bound on this build, so it is rejected with a
            // clear exception instead of being bound to empty settings.
            if (config is LegacyXmlConfiguration)
            {
                throw new NotSupportedException("LegacyXmlConfiguration is only supported in the .NET Framework build of the Aldator.Client package.");
            }
            cacheConfig = new CacheConfig();
            // Bind matches configuration keys to the settings object's public properties by name
            // and converts each value to the property's type. String settings such as the timeout
            // type or eviction policy arrive as text and are parsed later by the string overloads.
            config.Bind(cacheConfig);
            return cacheConfig;
        }

        /// <summary>
        /// Applies one settings object through the public and private setters, so values from code
        /// and values from configuration follow the same validation. The order matters only where
        /// setters can throw: an invalid eviction, timeout type, backing-store mode, priority or
        /// remote store name stops the constructor at that step.
        /// </summary>
        private void Initialize(CacheConfig cacheConfig, GridConnection gridConnection)
        {
            // The setting is stored as whole milliseconds, so a value of 250 becomes a 250 ms
            // retry interval.
            SetLockRetryInterval(TimeSpan.FromMilliseconds(cacheConfig.ExclusiveLockRetryIntervalMS));
            // This calls the string overload. It maps text such as "Sliding" onto the enum and
            // treats an empty value as Absolute.
            SetObjectTimeout(cacheConfig.Timeout, cacheConfig.TimeoutType);
            SetNetworkCacheSize(cacheConfig.NetworkCacheSizeBytes);
            // Passing the partition count unchanged means a configured value of 0 is replaced by
            // the processor count inside SetClientCache.
            SetClientCache(cacheConfig.ClientCacheEviction, cacheConfig.ClientCacheCapacity, cacheConfig.ClientCachePartitions);
            SetCoherencyInterval(cacheConfig.CoherencyInterval);
            // The string overload treats an empty mode as None, so background backing-store events
            // stay off unless the configuration names a mode.
            SetBackingStoreEvent(cacheConfig.BackingStoreEventInterval, cacheConfig.BackingStoreMode);
            // This calls the internal string overload. It treats an empty value as "normal" and
            // throws on anything other than normal or notremovable.
            SetPreemptionPriority(cacheConfig.PreemptionPriority);
            SetKeystringCacheSize(cacheConfig.KeystringCacheSize);
            // The remote stores arrive as one comma-separated string, which the private overload
            // splits into names before validating them.
            SetRemoteStoreAccess(cacheConfig.RemoteStores);
            SetGeoServerPushPolicy(cacheConfig.GeoServerPushPolicy);
            SetGeoServerPullPolicy(cacheConfig.GeoServerPullPolicy);
            SetGeoServerCoherencyPolicy(cacheConfig.GeoServerCoherencyPolicy);
            SetGeoServerCoherencyInterval(cacheConfig.GeoServerCoherencyInterval);
            // The connection is stored only here and is read only by Build, which passes it to the
            // new cache.
            this.GridConnection = gridConnection;
        }

        #region serialization overrides
        /// <summary>
        /// Set the custom exclusive lock retry interval setting.
        /// </summary>
        /// <param name="lockRetryInterval">New lock retry interval.</param>
        /// <returns></returns>
        public CacheBuilder<TKey, TValue> SetLockRetryInterval(TimeSpan lockRetryInterval)
        {
            this.LockRetryInterval = lockRetryInterval;
            return this;
        }

        /// <summary>
        /// The custom exclusive lock retry interval.
        /// </summary>
        public TimeSpan LockRetryInterval { get; private set; }

        /// <summary>
        /// Set the serialization delegetes.
        /// </summary>
        /// <param name="serializer">value-bytes serialization delegate.</param>
        /// <param name="deserializer">value-bytes deserialization delegate.</param>
        public CacheBuilder<TKey, TValue> SetSerialization(
            Action<TValue, Stream> serializer, Func<Stream, TValue> deserializer)
        {
            // Adapts a plain serializer and deserializer pair to the length-reporting delegate
            // shape the cache uses. Both delegates must be given, and the previous pair is
            // replaced only after both null checks pass.
            if (serializer == null)
            {
                throw new ArgumentNullException("serializer");
            }
            if (deserializer == null)
            {
                throw new ArgumentNullException("deserializer");
            }
            // The reported size is the stream's Length once the user delegate returns. For
            // example, writing 42 bytes into a new empty stream reports 42.
            this.Serializer = (obj, stream) =>
            {
                serializer(obj, stream);
                return (int)stream.Length;
            };

            // The value is read first and the stream's total Length is reported as the consumed
            // size, so a 42-byte stream yields the value paired with 42.
            this.Deserializer = (stream) =>
            {
                var value = deserializer(stream);
                var length = (int)stream.Length;
                return (value, length);
            };
            return this;
        }

        /// <summary>
        /// Set the serialization delegetes.
        /// </summary>
        /// <param name="serializer">value-bytes serialization delegate.</param>
        /// <param name="deserializer">value-bytes deserialization delegate.</param>
        public CacheBuilder<TKey, TValue> SetSerialization(
            Func<TValue, Stream, int> serializer, Func<Stream, (TValue, int)> deserializer)
        {
            // Both delegates are stored as given and must return the byte counts themselves. If
            // the first argument is null, it throws before either property changes. If only the
            // second is null, the serializer has already been replaced when the exception is
            // thrown.
            this.Serializer = serializer ?? throw new ArgumentNullException("serializer");
            this.Deserializer = deserializer ?? throw new ArgumentNullException("deserializer");
            return this;
        }

        /// <summary>
        /// Set serialization delegates based on a provided or default System.Text.Json.JsonSerializerOptions.
        /// Will use System.Text.Json for serialization and deserialization from and to streams, using the
        /// provided options, otherwise using the default options.
        /// </summary>
        /// <param name="jsonOptions">The JsonSerializerOptions to control the operation of the serializer and
        ///             deserializer.
        ///  </param>
        /// <returns>Returns itself to allow fluent build pattern. </returns>
        public CacheBuilder<TKey, TValue> UseJsonSerialization(JsonSerializerOptions jsonOptions)
        {
            // Goes through the Action/Func overload, so the byte counts for JSON come from the
            // stream length and not from the serializer. A null jsonOptions is passed straight to
            // System.Text.Json, which then uses its default options.
            SetSerialization((obj, stream) => JsonSerializer.Serialize(stream, obj, jsonOptions),
                             (stream) => JsonSerializer.Deserialize<TValue>(stream, jsonOptions));
            return this;
        }

        /// <summary>
        /// Set serialization delegates based on a default System.Text.Json.JsonSerializerOptions.
        /// Will use System.Text.Json for serialization and deserialization from and to streams, using the
        /// default options.
        /// </summary>
        /// <returns>Returns itself to allow fluent build pattern. </returns>
        public CacheBuilder<TKey, TValue> UseJsonSerialization()
        {
            // JsonSerializerDefaults.General gives the library's standard behaviour: property
            // names are matched case-sensitively and numbers are not read from strings.
            UseJsonSerialization(new JsonSerializerOptions(JsonSerializerDefaults.General));
            return this;
        }

        /// <summary>
        /// The value-bytes serialize delegate.
        /// </summary>
        public Func<TValue, Stream, int> Serializer { get; private set; }

        /// <summary>
        /// The value-bytes deserialize delegate.
        /// </summary>
        public Func<Stream, (TValue, int)> Deserializer { get; private set; }

        /// <summary>
        /// Set the KeyEncoder.
        /// </summary>
        /// <param name="keyEncoder">The KeyEncoder.</param>
        public CacheBuilder<TKey, TValue> SetKeyEncoder(KeyEncoder<TKey> keyEncoder)
        {
            // Without this call KeyEncoder stays null when Build runs, because neither Initialize
            // nor the constructors assign one.
            this.KeyEncoder = keyEncoder ?? throw new ArgumentNullException("keyEncoder");
            return this;
        }

        /// <summary>
        /// KeyEncoder instance to be used.
        /// </summary>
        public KeyEncoder<TKey> KeyEncoder { get; private set; }
        #endregion

        #region callback overrides

        /// <summary>
        /// Sets up AldaTor to raise cache service events when either the BackingStoreMode is RefreshAhead or a cache miss
        /// occurs (read-through). Call this API along with SetReadThroughCallback().
        /// </summary>
        /// <returns>This CacheBuilder instance.</returns>
        public CacheBuilder<TKey, TValue> RaiseServiceEventForReadThrough()
        {
            // This is a one-way switch: no member of the builder sets the flag back to false once
            // it is raised.
            this.UseServiceEventForReadThrough = true;
            return this;
        }

        /// <summary>
        /// Returns true if AldaTor is configured to raise cache service events when either the BackingStoreMode is RefreshAhead or
        /// a cache miss occurs (read-through).
        /// </summary>
        public bool UseServiceEventForReadThrough { get; private set; }

        /// <summary>
        /// Set the write-through callback delegate.
        /// </summary>
        /// <param name="writeThroughCallback">write-through callback delegate.</param>
        public CacheBuilder<TKey, TValue> SetWriteThroughCallback(Action<TKey, TValue> writeThroughCallback)
        {
            // A null callback is rejected, so the only way to have no write-through callback is
            // never to call this method.
            this.WriteThroughCallback = writeThroughCallback ?? throw new ArgumentNullException("writeThroughCallback");
            return this;
        }

        /// <summary>
        /// The write-through callback delegate.
        /// </summary>
        public Action<TKey, TValue> WriteThroughCallback { get; private set; }

        #endregion

        #region CreatePolicy overrides 
        /// <summary>
        /// Set the object timeout type and interval.
        /// </summary>
        /// <param name="timeout">new timeout timespan.</param>
        /// <param name="timeoutType">timeout type of sliding (each time an object is accessed in the cache the timeout value is
        /// reset) or absolute (determined only by the time the object is created or last updated).</param>
        public CacheBuilder<TKey, TValue> SetObjectTimeout(TimeSpan timeout, TimeoutType timeoutType)
        {
            // The chosen timeout and type are only stored here. They take effect when Build copies
            // them into the create policy.
            this.Timeout = timeout;
            this.TimeoutType = timeoutType;
            return this;
        }

        /// <summary>
        /// Set the object timeout interval, keeping the current timeout type.
        /// </summary>
        /// <param name="timeout">new timeout timespan.</param>
        public CacheBuilder<TKey, TValue> SetObjectTimeout(TimeSpan timeout)
        {
            return SetObjectTimeout(timeout, this.TimeoutType);
        }

        private CacheBuilder<TKey, TValue> SetObjectTimeout(TimeSpan timeout, string timeoutTypeString)
        {
            // An empty or whitespace setting leaves the timeout type at Absolute.
            var timeoutType = TimeoutType.Absolute;
            if (!string.IsNullOrWhiteSpace(timeoutTypeString))
            {
                // The text is trimmed and lower-cased before matching, so " ResetOnUpdate " and
                // "resetonupdate" both select ResetOnUpdate.
                switch (timeoutTypeString.Trim().ToLower())
                {
                    case "sliding": timeoutType = TimeoutType.Sliding; break;
                    case "absolute": timeoutType = TimeoutType.Absolute; break;
                    case "resetonupdate": timeoutType = TimeoutType.ResetOnUpdate; break;
                    default:
                        // Any other text throws, and the error message quotes the raw setting as
                        // it was given.
                        throw new NotSupportedException("Unknown TimeoutType setting \"" + timeoutTypeString + "\" in AldaTor Cache configuration. Use either \"Sliding\", \"Absolute\", or \"ResetOnUpdate\"");
                }
            }

            return SetObjectTimeout(timeout, timeoutType);
        }

        /// <summary>
        /// Timeout interval for the objects.
        /// </summary>
        public TimeSpan Timeout { get; private set; }

        /// <summary>
        /// Timeout is sliding or absolute.
        /// </summary>
        public TimeoutType TimeoutType { get; private set; }

        /// <summary>
        /// Set the background store event interval and policy.
        /// </summary>
        /// <param name="eventInterval">Time between background events.</param>
        /// <param name="backingStoreMode">Mode of background event.</param>
        public CacheBuilder<TKey, TValue> SetBackingStoreEvent(TimeSpan eventInterval, BackingStoreMode backingStoreMode)
        {
            this.BackingStoreEventInterval = eventInterval;
            this.BackingStoreMode = backingStoreMode;
            return this;
        }

        private CacheBuilder<TKey, TValue> SetBackingStoreEvent(TimeSpan eventInterval, string backingStoreMode)
        {
            // An empty or whitespace mode means None, so only the interval is recorded and no
            // background events are requested.
            var mode = BackingStoreMode.None;
            if (!string.IsNullOrWhiteSpace(backingStoreMode))
            {
                switch (backingStoreMode.Trim().ToLower())
                {
                    case "refreshahead": mode = BackingStoreMode.RefreshAhead; break;
                    case "writebehind": mode = BackingStoreMode.WriteBehind; break;
                    case "none": mode = BackingStoreMode.None; break;
                    default:
                        throw new NotSupportedException("Unknown BackingStoreMode setting \"" + backingStoreMode + "\" in AldaTor Cache configuration. Use either \"RefreshAhead\", \"WriteBehind\", or \"None\"");
                }
            }

            // Delegates to the typed overload, so both paths store the interval and mode the same
            // way.
            return SetBackingStoreEvent(eventInterval, mode);
        }

        /// <summary>
        /// Interval between background backing store events.
        /// </summary>
        public TimeSpan BackingStoreEventInterval { get; private set; }

        /// <summary>
        /// Backing store event policy.
        /// </summary>
        public BackingStoreMode BackingStoreMode { get; private set; }

        /// <summary>
        /// Network cache size.
        /// </summary>
        /// <param name="sizeInBytes">New size for the network cache</param>
        public CacheBuilder<TKey, TValue> SetNetworkCacheSize(long sizeInBytes)
        {
            this.NetworkCacheSize = sizeInBytes;
            return this;
        }

        /// <summary>
        /// Network cache size.
        /// </summary>
        public long NetworkCacheSize { get; private set; }

        /// <summary>
        /// Keystring cache size setter.
        /// </summary>
        /// <param name="keystringCacheSize">new keystring cache size</param>
        public CacheBuilder<TKey, TValue> SetKeystringCacheSize(int keystringCacheSize)
        {
            this.KeystringCacheSize = keystringCacheSize;
            return this;
        }

        /// <summary>
        /// Keystring cache size.
        /// </summary>
        public int KeystringCacheSize { get; private set; }

        /// <summary>
        /// Set the internal client cache. 
        /// </summary>
        /// <param name="eviction">local cache eviction setting.</param>
        /// <param name="capacity">local cache capacity.</param>
        /// <param name="partitionCount">number of client cache partitions.</param>
        public CacheBuilder<TKey, TValue> SetClientCache(string eviction, int capacity, int partitionCount)
        {
            // Negative capacities and partition counts are rejected before any defaults are
            // applied, so -1 throws while 0 keeps its special meaning.
            if(capacity < 0)
            {
                throw new ArgumentOutOfRangeException("capacity", capacity, "Capacity cannot be negative.");
            }
            if(partitionCount < 0)
            {
                throw new ArgumentOutOfRangeException("partitionCount", partitionCount, "Partition count cannot be negative.");
            }
            // An empty eviction setting falls back to count-based LRU.
            if(String.IsNullOrWhiteSpace(eviction))
            {
                eviction = "lru";
            }
            // A partition count of 0 means one partition per processor, so an 8-core machine gets
            // 8 partitions unless it reports 1, in which case the single-cache branch below is
            // used.
            if(partitionCount == 0)
            {
                partitionCount = Environment.ProcessorCount;
            }

            // Capacity 0 disables the near-cache whatever the eviction setting is, and returns
            // before that setting is parsed. A 0 capacity with an unknown eviction name therefore
            // does not throw.
            if(capacity == 0)
            {
                ClientCache = new DisabledCache<TValue>();
                return this;
            }
            // With one partition, the near-cache is a single eviction cache with the whole
            // capacity and no partition wrapper.
            if(partitionCount == 1)
            {
                // Matching is case-insensitive but the text is not trimmed here, so padded names
                // reach the default case.
                switch (eviction.ToLower())
                {
                    case "lru":
                        ClientCache = new LruEvictionCache<TValue>(capacity);
                        break;
                    case "random":
                        ClientCache = new RandomEvictionCache<TValue>(capacity);
                        break;
                    case "lru-maxmemory":
                        // For the maxmemory policies the capacity is read as megabytes. For
                        // example, 64 becomes 64 × 1,048,576 = 67,108,864 bytes.
                        const int perMB = 1024 * 1024;  // convert from capacity, in MB, to bytes
                        ClientCache = new LruMemoryEvictionCache<TValue>(capacity * perMB);
                        break;
                    case "random-maxmemory":
                        const int perMB2 = 1024 * 1024;  // convert from capacity, in MB, to bytes
                        ClientCache = new RandomMemoryEvictionCache<TValue>(capacity * perMB2);
                        break;
                    case "none":
                        ClientCache = new DisabledCache<TValue>();
                        return this;
                    default:
                        // An unknown policy throws before ClientCache is changed, so the builder
                        // keeps its previous near-cache.
                        throw new NotSupportedException("Unknown ClientCacheEviction setting \"" + eviction + "\" in AldaTor Cache configuration. Use either \"LRU\" or \"Random\"");
                }
                return this;
            }

            // Each partition is built separately with its share of the capacity, and the
            // partitioned wrapper created below then serves as the single near-cache.
            var partitions = new ClientCache<TValue>[partitionCount];
            switch (eviction.ToLower())
            {
                case "lru":
                    for (int i = 0; i < partitionCount; ++i)
                    {
                        // Integer division drops the remainder. For example, a capacity of 1003
                        // over 8 partitions gives 125 entries each, 1000 in total.
                        partitions[i] = new LruEvictionCache<TValue>(capacity / partitionCount);
                    }
                    break;
                case "random":
                    for (int i = 0; i < partitionCount; ++i)
                    {
                        partitions[i] = new RandomEvictionCache<TValue>(capacity / partitionCount);
                    }
                    break;
                case "lru-maxmemory":
                    for (int i = 0; i < partitionCount; ++i)
                    {
                        const int perMB = 1024 * 1024;  // convert from capacity, in MB, to bytes
                        // The byte budget is computed first and then split. For example, 64 MB
                        // over 4 partitions gives 67,108,864 / 4 = 16,777,216 bytes per partition.
                        partitions[i] = new LruMemoryEvictionCache<TValue>(capacity * perMB / partitionCount);
                    }
                    break;
                case "random-maxmemory":
                    for (int i = 0; i < partitionCount; ++i)
                    {
                        const int perMB2 = 1024 * 1024;  // convert from capacity, in MB, to bytes
                        partitions[i] = new RandomMemoryEvictionCache<TValue>(capacity * perMB2 / partitionCount);
                    }
                    break;
                case "none":
                    // The "none" setting disables the near-cache, and the partition array
                    // allocated above is left unused.
                    ClientCache = new DisabledCache<TValue>();
                    return this;
                default:
                    throw new NotSupportedException("Unknown ClientCacheEviction setting \"" + eviction + "\" in AldaTor Cache configuration. Use either \"LRU\" or \"Random\"");
            }
            // This is reached only after every partition has been filled by one of the eviction
            // cases.
            ClientCache = new PartitionedClientCache<TValue>(partitions);
            return this;
        }

        /// <summary>
        /// Set the internal client cache. 
        /// </summary>
        /// <param name="eviction">local cache eviction setting.</param>
        /// <param name="capacity">local cache capacity.</param>
        public CacheBuilder<TKey, TValue> SetClientCache(string eviction, int capacity)
        {
            // This overload passes a partition count of exactly 1, so it always builds a single
            // unpartitioned cache and never falls back to the processor count.
            return SetClientCache(eviction, capacity, 1);
        }

        /// <summary>
        /// Set the internal client cache.
        /// </summary>
        /// <param name="clientCache">client cache instance</param>
        public CacheBuilder<TKey, TValue> SetClientCache(ClientCache<TValue> clientCache)
        {
            // A null instance disables the near-cache instead of leaving ClientCache null.
            if (clientCache != null)
            {
                ClientCache = clientCache;
            }
            else
            {
                ClientCache = new DisabledCache<TValue>();
            }
            return this;
        }

        /// <summary>
        /// Sets the invalidation interval.
        /// </summary>
        /// <param name="coherencyInterval">interval between invalidation checks</param>
        public CacheBuilder<TKey, TValue> SetCoherencyInterval(TimeSpan coherencyInterval)
        {
            this.CoherencyInterval = coherencyInterval;
            return this;
        }

        /// <summary>
        /// Client cache instance.
        /// </summary>
        internal ClientCache<TValue> ClientCache { get; private set; }

        /// <summary>
        /// Client invalidation interval.
        /// </summary>
        public TimeSpan CoherencyInterval { get; private set; }
        #endregion

        #region CacheClient overrides

        /// <summary>
        /// Set the logger factory override. Set to null for no logging.
        /// </summary>
        /// <param name="loggerFactory">Logger factory instance.</param>
        /// <returns>Cache builder instance with overridden logger factory.</returns>
        public CacheBuilder<TKey, TValue> SetLoggerFactory(ILoggerFactory loggerFactory)
        {
            // The factory is only stored here. It is passed to the cache in Build, and Initialize
            // never sets it.
            LoggerFactory = loggerFactory;
            return this;
        }

        /// <summary>
        /// Logger factory instance to be overridden.
        /// </summary>
        public ILoggerFactory LoggerFactory { get; private set; }

        /// <summary>
        /// Set the invocation grid to be used.
        /// </summary>
        /// <param name="invocationGridName">invocation grid name</param>
        /// <returns>Cache builder instance with overridden invocation grid.</returns>
        public CacheBuilder<TKey, TValue> SetInvocationGridName(string invocationGridName)
        {
            // No check is made on the name. Null and empty values are stored as given and passed
            // to the cache in Build.
            this.InvocationGridName = invocationGridName;
            return this;
        }

        /// <summary>
        /// Invocation grid name.
        /// </summary>
        public string InvocationGridName { get; private set; }

        /// <summary>
        /// Sets the object preemption priority.
        /// </summary>
        /// <param name="preemptionPriority">object preemption priority.</param>
        /// <returns>this cache builder instance.</returns>
        public CacheBuilder<TKey, TValue> SetPreemptionPriority(PreemptionPriority preemptionPriority)
        {
            this.PreemptionPriority = preemptionPriority;
            return this;
        }

        /// <summary>
        /// Parses the preemption setting from configuration text.
        /// </summary>
        internal CacheBuilder<TKey, TValue> SetPreemptionPriority(string preemptionPriority)
        {
            // An empty setting is treated as "normal".
            if (string.IsNullOrWhiteSpace(preemptionPriority))
            {
                preemptionPriority = "normal";
            }

            // The match is case-insensitive, so "NotRemovable" and "notremovable" select the same
            // value.
            switch (preemptionPriority.ToLower())
            {
                case "normal": this.PreemptionPriority = Client.PreemptionPriority.Normal; break;
                case "notremovable": this.PreemptionPriority = Client.PreemptionPriority.NotRemovable; break;
                default:
                    throw new NotSupportedException("Unknown PreemptionPriority setting \"" + preemptionPriority + "\" in AldaTor Cache configuration. Use either \"Normal\" or \"NotRemovable\"");
            }
            return this;
        }

        /// <summary>
        /// Preemption priority for placing objects in the AldaTor grid.
        /// </summary>
        public PreemptionPriority PreemptionPriority { get; private set; }

        #region Remote Stores (GeoServer) //////////////////////////////////////////////

        /// <summary>
        /// Splits a comma-separated configuration value into remote store names and then applies
        /// the same checks as the public overload.
        /// </summary>
        private CacheBuilder<TKey, TValue> SetRemoteStoreAccess(string remStoresCSV)
        {
            List<string> names = new List<string>();
            // An empty or whitespace value gives an empty list, so no remote stores are enabled.
            if (string.IsNullOrWhiteSpace(remStoresCSV))
            {
                return SetRemoteStoreAccess(names);
            }

            // Parse the comma-delimited list of remote store names, ignoring any empty entries.
            string[] parsedRemStores = remStoresCSV.Split(',');
            // Each piece is trimmed and empty pieces are skipped. For example, "east, ,west,"
            // gives ["east", "west"].
            foreach (string p in parsedRemStores)
            {
                string n = p.Trim(); // remove leading and trailing whitespace
                if (String.IsNullOrEmpty(n))
                {
                    continue;
                }

                names.Add(n);
            }

            return SetRemoteStoreAccess(names);
        }

        /// <summary>
        /// Give this AldaTor client instance access to the given global caches that are configured in AldaTor GeoDistribution (aka GeoServer).
        /// </summary>
        /// <returns>This CacheBuilder instance.</returns>
        public CacheBuilder<TKey, TValue> SetRemoteStoreAccess(IList<string> remoteStoreNames)
        {
            // Check the names against characters known to be invalid in name URIs.
            char[] invalidChars = new char[] { ' ', ',', '\t', '\r', '\n' };
            // Every name is checked before anything is stored, so one bad name leaves the earlier
            // remote store list unchanged.
            foreach (string name in remoteStoreNames)
            {
                // Names that contain a space, comma, tab or line break are rejected. Because the
                // CSV path splits on commas and trims each piece, only spaces or tabs inside a
                // name can reach this check from configuration.
                if (name.IndexOfAny(invalidChars) > -1)
                {
                    throw new ArgumentException("Invalid remote store name " + name, "remoteStoreNames");
                }
                // A name may have at most 79 characters, so 79 passes and 80 throws.
                if (name.Length > 79)
                {
                    throw new ArgumentException(String.Format("Remote store name '{0}' exceeds {1} characters.", name,
                        79), "remoteStoreNames");
                }
            }

            // The caller's list object itself is kept, not a copy, so later changes the caller
            // makes to that list are seen by RemoteStores and by Build.
            _remStores = remoteStoreNames;
            return this;
        }

        /// <summary>
        /// The list of global cache (remote store) names that are enabled.
        /// </summary>
        public IReadOnlyList<string> RemoteStores => new List<string>(_remStores).AsReadOnly();
        /// <summary>
        /// Holds the remote store names set by either overload of SetRemoteStoreAccess.
        /// </summary>
        IList<string> _remStores;

        /// <summary>
        /// Sets the GeoServer/remote store Push Policy.
        /// </summary>
        /// <returns>This builder</returns>
        public CacheBuilder<TKey, TValue> SetGeoServerPushPolicy(GeoServerPushPolicy geoServerPushPolicy)
        {
            // The push, pull, coherency policy and coherency interval setters only store their
            // values. They reach the server side only through the create policy built in Build.
            this.GeoServerPushPolicy = geoServerPushPolicy;
            return this;
        }

        /// <summary>
        /// Sets the GeoServer/remote store Pull Policy.
        /// </summary>
        /// <returns>This builder</returns>
        public CacheBuilder<TKey, TValue> SetGeoServerPullPolicy(GeoServerPullPolicy geoServerPullPolicy)
        {
            this.GeoServerPullPolicy = geoServerPullPolicy;
            return this;
        }

        /// <summary>
        /// Sets the GeoServer/remote store Coherency Policy.
        /// </summary>
        /// <returns>This builder</returns>
        public CacheBuilder<TKey, TValue> SetGeoServerCoherencyPolicy(GeoServerCoherencyPolicy geoServerCoherencyPolicy)
        {
            this.GeoServerCoherencyPolicy = geoServerCoherencyPolicy;
            return this;
        }

        /// <summary>
        /// Sets the GeoServer/remote store Coherency Interval.
        /// </summary>
        /// <returns>This builder</returns>
        public CacheBuilder<TKey, TValue> SetGeoServerCoherencyInterval(TimeSpan geoServerCoherencyInterval)
        {
            this.GeoServerCoherencyInterval = geoServerCoherencyInterval;
            return this;
        }

        /// <summary>
        /// Remote store Push Policy.
        /// </summary>
        public GeoServerPushPolicy GeoServerPushPolicy { get; private set; }

        /// <summary>
        /// Remote store Pull Policy.
        /// </summary>
        public GeoServerPullPolicy GeoServerPullPolicy { get; private set; }

        /// <summary>
        /// Remote store (GeoServer) Coherency Policy.
        /// </summary>
        public GeoServerCoherencyPolicy GeoServerCoherencyPolicy { get; private set; }

        /// <summary>
        /// Remote store (GeoServer) Coherency Interval.
        /// </summary>
        public TimeSpan GeoServerCoherencyInterval { get; private set; }

        #endregion

        #endregion

        /// <summary>
        /// Returns the cache name, or null if the cache is named by ID.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Returns the cache ID if the cache is named by ID, or 0 if the cache name is not null. The cache ID should be a grid-wide cache ID that is unique within the target grid.
        /// </summary>
        internal uint AppId { get; }

        /// <summary>
        /// Return a cache client instance with the overridden settings.
        /// </summary>
        public Cache<TKey, TValue> Build()
        {
            // A new create policy is built on every Build call from the builder's current values,
            // so later setter calls affect only caches built afterwards.
            var createPolicy =
                new CreatePolicyBuilder()
                {
                    Timeout = this.Timeout,
                    TimeoutType = this.TimeoutType,
                    BackingStoreMode = this.BackingStoreMode,
                    BackingStoreEventInterval = this.BackingStoreEventInterval,
                    PreemptionPriority = this.PreemptionPriority,
                    GeoServerPushPolicy = this.GeoServerPushPolicy,
                    GeoServerPullPolicy = this.GeoServerPullPolicy,
                    GeoServerCoherencyPolicy = this.GeoServerCoherencyPolicy,
                    GeoServerCoherencyInterval = this.GeoServerCoherencyInterval
                }.Build();

            // If AppId is not already valid, cache name is not null and _appId is zero. Calculate an app ID that's a hash of the cache name.
            var appId = this.AppId;
            // Named caches always get an ID derived from the name. Only caches created by ID use
            // AppId directly.
            if (Name != null)
            {
                appId = RegionMapper.AppNameToAppId(Name);
            }

            // Everything is passed as currently set, so delegates, the key encoder and the logger
            // factory are null here if the caller never set them. The same near-cache instance and
            // remote store list are handed to every cache this builder creates.
            return new Cache<TKey, TValue>(Name, appId, Serializer, Deserializer,
                 KeyEncoder, createPolicy, UseServiceEventForReadThrough, WriteThroughCallback,
                 NetworkCacheSize, ClientCache, CoherencyInterval, LockRetryInterval,
                 InvocationGridName, KeystringCacheSize, _remStores, GridConnection, LoggerFactory);
        }

        /// <summary>
        /// Set once in Initialize and read only by Build.
        /// </summary>
        internal GridConnection GridConnection { get; private set; }
    }
}
