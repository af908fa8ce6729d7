/*
 * Gives typed, keyed access to one named cache in a remote data grid. Each call becomes a request
 * on the shared Store connection and comes back as a CacheResponse. Every keyed operation first
 * runs the key through the key encoder to get an ObjectKey tagged with the cache's Id, and values
 * pass through the serializer delegates into a stream. Reads check a client cache of live objects
 * and then a network cache of serialized bytes: they either answer locally inside the coherency
 * interval or send the cached version so a matching reply can reuse the local copy. Exclusive
 * requests for one key queue on a per-key semaphore, read-through waiters share one poll per key,
 * and grid events are turned back into typed keys and routed to registered callbacks.
 */
using Microsoft.Extensions.Logging;
using Aldator.Client.GridDeployment;
using Aldator.Client.InProc;
using Aldator.Client.KeyEncoding;
using Aldator.Client.MethodInvocation;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;
using Aldator.Client.QuerySupport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Aldator.Client.Trace;

namespace Aldator.Client
{
    /// <summary>
    /// Provides atomic access to a collection of objects held in the AldaTor data grid. 
    /// </summary>
    /// <typeparam name="TKey">Type used to identify objects in the cache.</typeparam>
    /// <typeparam name="TValue">Type of objects held in the cache.</typeparam>
    public class Cache<TKey, TValue> : Cache
    {
        // Delegate used to deserialize an object
        private Func<Stream, (TValue, int)> _deserializer;
        // Delegate used to serialize an object
        private Func<TValue, Stream, int> _serializer;
        // Default settings used when storing an object
        private CreatePolicy _defaultCreatePolicy;
        // Specifies whether the service raises an event to handle read-through operations
        private bool _useServiceEventForReadThrough;
        // Specifies whether read-through operations pull objects from remote stores
        private bool _useGeoServerPullReadThrough;
        // Converter used to map keys to ObjectKeys
        private KeyEncoder<TKey> _keyEncoder;
        // Cache used to hold serialized copies of recently-accessed objects
        private NetworkCache _netCache;
        // Client-side cache used to hold recently-accessed objects
        private ClientCache<TValue> _clientCache;
        // Amount of time after receiving an object from the service that we'll continue to assume it is up to date
        private TimeSpan _coherencyInterval;
        // Interval between attempts to acquire a lock or perform a read through when there is already a pending request
        private TimeSpan _lockRetryInterval;
        // Dictionary that maps CacheTag objects to keys
        private TagDictionary<TKey, TValue> _tagDictionary;
        // Logger used by this cache
        private ILogger _logger;
        // Specifies whether byte array values are stored without serialization
        private bool _skipByteArraySerialization;

        /// <summary>
        /// Category name used for every logger this class creates, whether the logger comes from
        /// the caller's factory or from the connection-wide factory, so messages from all cache
        /// instances share one category.
        /// </summary>
        private static readonly string LogCategory = "Aldator.Client.Cache";

        /// <summary>
        /// Provides access to a collection of objects held in a data grid.
        /// </summary>
        /// <param name="name">Name of the cache within the AldaTor data grid.</param>
        /// <param name="appId">ID of the cache (must match the setting used in the server-side policy).</param>
        /// <param name="serializer">Delegate used to serialize a <typeparamref name="TValue"/>. Must correspond to Deserializer delegate.</param>
        /// <param name="deserializer">Delegate used to serialize a <typeparamref name="TValue"/>. Must correspond to Serializer delegate.</param>
        /// <param name="keyEncoder">Optional key encoder, overriding the default encoder for the cache's key type.</param>
        /// <param name="defaultCreatePolicy">Default policy for adding and updating objects in the cache.</param>
        /// <param name="useServiceEventForReadThrough">Requests service to raise event when an object is not found.</param>
        /// <param name="writeThroughCallback">Callback method invoked when an object is modified on the client.</param>
        /// <param name="networkCacheSize">Size in bytes of the network cache.</param>
        /// <param name="clientCache">Client-side cache implementation.</param>
        /// <param name="coherencyInterval">Amount of time after receiving an object from the service that we'll continue to assume it is up to date.</param>
        /// <param name="lockRetryInterval">Interval between attempts to acquire a lock or perform a read-through when there is already a pending request.</param>
        /// <param name="igName">Name of invocation grid</param>
        /// <param name="keystringCacheSize">Key encoded object cache size</param>
        /// <param name="remoteStores">Specifies grid server hosts to read objects from, one per geographic site.</param>
        /// <param name="conn">Grid connection.</param>
        /// <param name="loggerFactory">Optional logger factory.</param>
        // Keep internal, since keyEncoder is internal
        internal Cache(
            string name, 
            uint appId,        
            Func<TValue, Stream, int> serializer,
            Func<Stream, (TValue, int)> deserializer,
            KeyEncoder<TKey> keyEncoder,
            CreatePolicy defaultCreatePolicy,
            bool useServiceEventForReadThrough,
            Action<TKey, TValue> writeThroughCallback,
            long networkCacheSize,
            ClientCache<TValue> clientCache,
            TimeSpan coherencyInterval,
            TimeSpan lockRetryInterval,
            string igName,
            int keystringCacheSize,
            IList<string> remoteStores,
            GridConnection conn,
            ILoggerFactory loggerFactory)
            : base(conn.Store)
        {
            Name = name;
            // Id is mixed into every ObjectKey built later and also addresses the cache-wide calls
            // such as clear, count, query and invoke. The later constructor steps that configure
            // remote store access and register the name read it, so it is assigned before them.
            Id = appId;

            // A null, empty or whitespace grid name leaves _ig at its default of zero. The
            // PostEvent, SingleObjectInvoke and Invoke overloads that take no grid argument then
            // send that value.
            if (!string.IsNullOrWhiteSpace(igName))
            {
                this._ig = igName.ToInvocationGridId();
            }

            // Only a non-null policy replaces the field. The stored policy is the fallback for
            // every add path that receives no policy, and the seed for GetPolicyBuilder and
            // therefore for every update policy.
            if (defaultCreatePolicy != null)
            {
                _defaultCreatePolicy = defaultCreatePolicy;
            }

            // If either delegate is supplied, both fields are taken from the arguments as they
            // are. The default serializer pair is used only when both arguments are null.
            if (serializer != null || deserializer != null)
            {
                _serializer = serializer;
                _deserializer = deserializer;
            }
            else
            {
                // Use default serializer
                DefaultSerializer<TValue> defaultSerializer = DefaultSerializer<TValue>.Default;
                // A null default means no built-in serializer exists for TValue. Construction
                // fails here instead of leaving both delegates unset and failing on the first read
                // or write.
                if (ReferenceEquals(defaultSerializer, null))
                {
                    throw new InvalidOperationException($"Serializer must be provided for type {typeof(TValue).FullName}.");
                }
                else
                {
                    // Method-group conversion binds both delegates to the single default instance,
                    // so reads and writes use a matching pair.
                    _serializer = defaultSerializer.Serialize;
                    _deserializer = defaultSerializer.Deserialize;
                    // For a byte[] cache this flag lets Deserialize hand back the received buffer
                    // directly. Serialize does not check the flag and always runs the default
                    // serializer delegate when values are written.
                    if (typeof(TValue) == typeof(byte[]))
                    {
                        _skipByteArraySerialization = true;
                    }
                }
            }

            // A caller-supplied encoder always wins. Otherwise a default encoder for TKey is
            // created, and keystringCacheSize is passed along to it.
            _keyEncoder = keyEncoder ?? DefaultKeyEncoder<TKey>.CreateDefaultEncoder(keystringCacheSize);
            // The default factory can yield null for key types it has no encoder for. That case is
            // rejected here, so every later Encode, FromBytes and GetKeystring call has an encoder
            // to use.
            if (_keyEncoder == null)
            {
                throw new ArgumentException("No default key encoder available for type " + typeof(TKey).FullName);
            }

            // This check has to follow encoder selection, because whether the encoder is a string
            // encoder is only known once it has been chosen. The unsupported combination is
            // refused at construction instead of failing on the first read.
            if (useServiceEventForReadThrough && this._keyEncoder.IsStringEncoder)
            {
                throw new NotSupportedException("Arbitrary length string keys cannot be used with the " +
                                                    $"{nameof(CacheBuilder<TKey, TValue>.RaiseServiceEventForReadThrough)} option. " +
                                                    $"If possible, use AldaTor.Client.KeyEncoding.{nameof(ShortStringKeyEncoder)} to encode keys."); 
            }

            // The network cache holds serialized bytes, with networkCacheSize as its capacity.
            // Writes skip it when its capacity is zero, but the read path stores reply bytes in it
            // unconditionally.
            _netCache = new NetworkCache(networkCacheSize);
            // The client cache holds deserialized instances and is used exactly as supplied.
            // LogConfiguration calls GetType on it a few steps later, so a null argument fails
            // during construction.
            _clientCache = clientCache;

            // A zero or negative interval turns the local shortcut off entirely, because
            // CheckInProcCaches trusts an entry's age only when the interval is greater than zero.
            _coherencyInterval = coherencyInterval;
            // Used as the wait between attempts both in the per-key exclusive queue and in the
            // read-through poll, in the async and the blocking forms alike.
            _lockRetryInterval = lockRetryInterval;
            _useServiceEventForReadThrough = useServiceEventForReadThrough;

            // A logger factory passed by the caller takes precedence. Otherwise the
            // connection-wide factory supplies the logger, under the same category.
            if (loggerFactory is not null)
            {
                _logger = loggerFactory.CreateLogger(LogCategory);
            }
            else
            {
                _logger = GridConnection.LoggerFactory.CreateLogger(LogCategory);
            }

            // Runs only after the default policy, client cache, network cache and intervals are
            // set, because it reads all of them while writing the startup messages.
            LogConfiguration(conn);

            // A non-empty remote store list makes every read of this cache add the remote-store
            // read-through flag, and the store is told which hosts serve this Id. A null or empty
            // list keeps the flag off.
            if (remoteStores != null && remoteStores.Count > 0)
            {
                _useGeoServerPullReadThrough = true;
                Store.SetRemoteStoreAccess(this.Id, remoteStores);
            }
            else
            {
                _useGeoServerPullReadThrough = false;
            }

            // Do this in the background to avoid an unnecessary delay when initializing
            // the first time.
            if (name != null)
            {
                // The name registration is started on the thread pool and not awaited, so
                // constructing the cache does not wait for a round trip to the server.
                Task.Run(() => 
                { 
                    // Catch exceptions that occur if we are using an old server that doesn't support
                    // this command.
                    try
                    {
                        Store.RegisterAppNameAsync(this.Id, name, default);
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Name of the cache.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// ID of the cache.
        /// </summary>
        public uint Id { get; }

        /// <summary>
        /// Returns an appropriate key encoder for this cache.
        /// </summary>
        internal KeyEncoder<TKey> KeyEncoder { get => _keyEncoder; }

        /// <summary>
        /// Provides access to the tag dictionary.
        /// </summary>
        internal TagDictionary TagDictionary 
        { 
            get 
            {
                // Lazy creation: the tag dictionary is built on first access, which is normally
                // the first put, because puts use it to build their property spec.
                if (_tagDictionary is null)
                {
                    // CompareExchange installs the new dictionary only if the field is still null.
                    // Concurrent first callers therefore all return the same instance, and a
                    // losing caller's instance is simply dropped.
                    Interlocked.CompareExchange(ref _tagDictionary, new TagDictionary<TKey, TValue>(this), null);
                }

                return _tagDictionary; 
            }
        }

        #region Synchronizers for locking and read-through operations

        // Contains information about pending locking requests for a particular key
        private class PendingExclusiveRequestSynchronizer
        {
            // Number of pending or active locking requests for the associated key
            public int PendingExclusiveRequestCount;
            // Semaphore used to serialize all locking requests for this key
            public SemaphoreSlim Mutex;
        }

        // Pending locking requests per key
        private Dictionary<TKey, PendingExclusiveRequestSynchronizer> _pendingExclusiveRequestsByKey = new Dictionary<TKey, PendingExclusiveRequestSynchronizer>();
        // Completion tasks of pending read-through polls per key
        private Dictionary<TKey, Task<object>> _pendingReadThroughsByKey = new Dictionary<TKey, Task<object>>();
        #endregion

        // ID of the invocation grid that is the default. IvokeAsync and PostEventAsync will run using
        // this ID, if not specified by the user.
        private uint _ig;

        // Registration objects used for Invoke and PostEvent
        internal Dictionary<(ulong invokeOp, ulong mergeOp), InvokeHandler<TKey, TValue>> InvokeRegistrations { get; } = new Dictionary<(ulong invokeOp, ulong mergeOp), InvokeHandler<TKey, TValue>>();

        #region Client interface
        #region Public methods

        /// <summary>
        /// Returns a new <see cref="CreatePolicyBuilder"/> object with the default settings as the originals.
        /// </summary>
        /// <returns></returns>
        public CreatePolicyBuilder GetPolicyBuilder()
        {
            // ProcessUpdatePolicy calls this to start every update policy from the cache's default
            // settings before it overrides the timeout and the target cache name.
            return new CreatePolicyBuilder(_defaultCreatePolicy);
        }

        /// <summary>
        /// Writes the cache's effective settings once at construction, each message under its own
        /// event id. It reads _defaultCreatePolicy, _clientCache and _netCache, so the constructor
        /// calls it only after setting them.
        /// </summary>
        void LogConfiguration(GridConnection conn)
        {
            _logger.LogInformation(LoggingEvents.CacheInitialized, "Cache {CacheName} initialized, App ID {AppId}", Name, Id);
            // An unnamed cache is identified by its app id in the remaining messages; for example,
            // Id 7 with no name appears as "(AppId 7)".
            var cacheName = Name ?? $"(AppId {Id})";
            // A zero default timeout is written as "Infinite". Any other value uses TimeSpan's own
            // formatting; for example, five minutes appears as 00:05:00.
            var timeout = _defaultCreatePolicy.Timeout == TimeSpan.Zero ? "Infinite" : _defaultCreatePolicy.Timeout.ToString();
            _logger.LogInformation(LoggingEvents.CacheDefaultTimeout, "{CacheName} default timeout: {Timeout} ({TimeoutType})", cacheName, timeout, _defaultCreatePolicy.TimeoutType);
            _logger.LogInformation(LoggingEvents.ClientCacheCapacity, "{CacheName} client cache type: {ClientCacheName}", cacheName, _clientCache.GetType().Name);
            _logger.LogInformation(LoggingEvents.NetworkCacheCapacity, "{CacheName} network cache capacity: {NetworkCacheCapacity} bytes", cacheName, _netCache.MaxMemory);
            _logger.LogInformation(LoggingEvents.CoherencyInterval, "{CacheName} coherency interval: {CoherencyInterval}", cacheName, _coherencyInterval);
            _logger.LogInformation(LoggingEvents.RemoteReadThrough, "{CacheName} remote read-through enabled: {RemoteReadThrough}", cacheName, _useServiceEventForReadThrough);
            _logger.LogInformation(LoggingEvents.CacheConnectionString, "{CacheName} grid connection: {ConnString}", cacheName, conn.ConnectionString);
        }

        (TValue, int) Deserialize(byte[] bytes)
        {
            // Returns the value together with a size figure that callers pass to the client cache
            // as the entry's size. The figure comes from the deserializer delegate, or is the
            // buffer length in the byte-array case.
            TValue val;
            int size;

            // For a byte[] cache the cast through object is a reference conversion. The caller
            // therefore receives the very array passed in, and on a server miss that same array
            // also goes into the network cache.
            if (_skipByteArraySerialization)
            {
                val = (TValue)(object)bytes;
                size = bytes.Length;
            }
            else
            {
                Stopwatch stopwatch = null;
                // Timing is measured only when trace logging is enabled, so with tracing off no
                // stopwatch is created.
                bool logging = _logger.IsEnabled(LogLevel.Trace);
                if (logging)
                {
                    stopwatch = Stopwatch.StartNew();
                }

                // MemoryStream wraps the existing buffer without copying it, and the delegate
                // reads it from position zero.
                var stream = new MemoryStream(bytes);
                (val, size) = _deserializer(stream);

                if (logging)
                {
                    var elapsed = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogTrace(LoggingEvents.DeserializeTime, "Deserialized {ObjectSize} bytes in {Duration} milliseconds.", bytes.Length, elapsed);
                }
            }
            // Reached on both branches, so the trace event is written for the byte-array shortcut
            // as well as for real deserialization.
            Log.DeserializeStop();

            return (val, size);
        }

        /// <summary>
        /// Returns the delegate's size figure, which the put paths record as the client cache entry
        /// size. The byte count actually sent is the stream's length, which is checked separately
        /// against the grid's limit after writing.
        /// </summary>
        int Serialize(TValue val, Stream stream)
        {
            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Trace);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            // Serialize the object and write it to the stream.
            int size = _serializer(val, stream);

            // Do a quick check for an invalid object size. This can happen, for example, if we deserialize
            // into the wrong type and don't have any checks in the serializer/deserializer delegates. AldaTor
            // does not support objects larger than 1 GiB in the data grid, so throw an exception if this object
            // attempts to go beyond that size.
            if (stream.Length > 1073741824L)
            {
                // The check runs after the bytes are written, so the stream already holds the
                // oversized data. The put path's using block disposes it as the exception leaves.
                // For example, 1073741825 bytes fails here, while exactly 1073741824 passes.
                throw new ArgumentException($"Object is {stream.Length} bytes after serialization. Cannot exceed {1073741824} bytes.", nameof(val));
            }

            if (logging)
            {
                var elapsed = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogTrace(LoggingEvents.SerializeTime, "Serialized to {ObjectSize} bytes in {Duration} milliseconds.", stream.Length, elapsed);
            }

            return size;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Public but hidden from editor completion. It encodes the key exactly as every keyed
        /// operation does and asks the region mapper for its region, passing the connection's
        /// IgnoreKeyAppId setting along.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int GetPartitionFor(TKey key)
        {
            KeyEncodingResult keyBytes = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyBytes, Id);

            var region = RegionMapper.GetRegion(ref objKey, Store.GridConnection.IgnoreKeyAppId);

            // The region value is returned to the caller through a plain cast to int.
            return (int)region;
        }

        /// <summary>
        /// Key-typed entry point for async reads. It encodes the key once and forwards to the
        /// ObjectKey overload, which also receives the original key so responses and error messages
        /// can name it.
        /// </summary>
        Task<CacheResponse<TKey, TValue>> ReadInternalAsync(TKey key, ReadOptions options, ReadFlags flags,
                                                            LockToken lockToken, AccessOperation traceOp, CancellationToken ct)
        {
            KeyEncodingResult keyBytes = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyBytes, Id);

            return ReadInternalAsync(objKey, options, flags, lockToken, traceOp, key, ct);
        }

        /// <summary>
        /// Core of every async read. Flags are widened for remote stores, the local caches are
        /// consulted, and a server read is sent only when neither local shortcut applies. That read
        /// carries the cached version, so a matching reply can be served from the local copy.
        /// CreateCacheResponse then maps the reply and refreshes the local caches.
        /// </summary>
        internal async Task<CacheResponse<TKey, TValue>> ReadInternalAsync(ObjectKey objectKey, ReadOptions options, ReadFlags flags,
                                                            LockToken lockToken, AccessOperation traceOp, TKey key, CancellationToken ct)
        {
            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            // Lock intent is captured before the remote-store flags are added. It decides whether
            // local copies may be trusted, because a locking read always has to reach the server
            // to obtain the lock.
            bool lockObj = (flags & ReadFlags.ReadAndLock) != 0;
            // With remote stores configured, every read asks for remote-store read-through, and
            // the Remote read mode also restricts it to the remote side. flags is a value
            // parameter, so the caller's copy is not changed.
            if (_useGeoServerPullReadThrough)
            {
                flags |= ReadFlags.RemStoreReadThrough;
                if (options.GeoServerReadMode == GeoServerReadMode.Remote)
                {
                    flags |= ReadFlags.ReadFromRemoteOnly;
                }
            }

            // The result records which local cache hit, the version it held, and either the live
            // object or the serialized bytes. CreateCacheResponse reuses these when the server
            // confirms that version.
            InProcResult inProc = CheckInProcCaches(ref objectKey, options, lockObj);

            // A hit inside the coherency interval returns an UncheckedHit with an empty lock token and makes
            // no server call. CheckInProcCaches never sets this flag for locking reads.
            if (inProc.InCoherencyInterval)
            {
                // Cache hit within coherency interval. Return without having to contact AldaTor service.
                Log.AccessObjectStop(ErrorCode.Success);
                _logger.LogDebug(LoggingEvents.CacheHitInCoherencyInterval, "Within coherency interval, using locally cached instance.");
                return new CacheResponse<TKey, TValue>(ServerResult.Retrieved, "read", key, inProc.Object, InProcCacheResult.UncheckedHit, inProc.Version, LockToken.Empty, ReadResultFlags.None);
            }
            // If set, see if we are caching by version. If so, and we get a hit here and
            // the version is set and matches the caller's version, return without hitting
            // the service. Conversely, there is no point in applying this optimization to 
            // an object that the caller explicitly wants to lock.
            else if (!options.FastReadVersion.IsEmpty && !lockObj && inProc.HitType != InProcHitType.None && inProc.Version == options.FastReadVersion)
            {
                // Fast read: the caller's known version matched the locally cached version, so the
                // local copy is returned without asking the server whether a newer one exists.
                // This is skipped for locking reads, empty caller versions and local misses.
                Log.AccessObjectStop(ErrorCode.Success);
                _logger.LogDebug(LoggingEvents.FastReadHit, "'Fast read' cache hit, using locally cached instance.");
                return new CacheResponse<TKey, TValue>(ServerResult.Retrieved, "read", key, inProc.Object, InProcCacheResult.UncheckedHit, inProc.Version, LockToken.Empty, ReadResultFlags.None);
            }

            // inProc.Version is Empty when neither local cache held the key. The lock token is the
            // caller's: empty for plain and new-lock reads, set for ReadLocked refreshes.
            ReadResponse readResponse = await Store.ReadAsync(objectKey, lockToken, inProc.Version, flags, null, null, ct).ConfigureAwait(false);
            // options is passed by ref only to read it. CreateCacheResponse uses its client-cache
            // usage to decide whether a newly fetched value may be placed in the client cache.
            var response = CreateCacheResponse(readResponse, key, ref objectKey, ref inProc, lockToken, ref options);

            if (logging)
            {
                var elapsed = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.RetrievalTime, "Retrieval completed in {Duration} ms", elapsed);
            }

            return response;
        }

        // Looks up an object in the client cache and then in the network cache.
        InProcResult CheckInProcCaches(ref ObjectKey objectKey, ReadOptions options, bool lockObj)
        {
            // The starting values describe a miss: empty version, no object, no bytes, HitType
            // None and no coherency shortcut. They are returned unchanged if neither cache holds
            // the key.
            VersionToken version = VersionToken.Empty;
            TValue obj = default;
            byte[] bytes = null;
            bool inCoherencyInterval = false;
            InProcHitType hitType = InProcHitType.None;

            // The per-read override replaces the configured interval only for the two Override
            // usages. For example, with 5 s configured and a 500 ms override, an entry aged 2 s
            // counts as stale and the server is asked.
            TimeSpan coherencyInterval = _coherencyInterval;
            if (options.ClientCacheUsage == ClientCacheUsage.OverrideCoherencyInterval || options.ClientCacheUsage == ClientCacheUsage.OverrideCoherencyIntervalDeepCopy)
            {
                coherencyInterval = options.CoherencyInterval;
            }

            // Only ReturnCachedReference and OverrideCoherencyInterval consult the client cache. The deep-copy
            // usages skip it, so what they return never comes from the client cache's stored
            // instance; they fall through to the network cache, whose bytes are deserialized on
            // demand.
            if (options.ClientCacheUsage == ClientCacheUsage.ReturnCachedReference || options.ClientCacheUsage == ClientCacheUsage.OverrideCoherencyInterval)
            {
                var clientEntry = _clientCache.Get(ref objectKey);
                if (clientEntry != null)
                {
                    _logger.LogTrace(LoggingEvents.KeyInClientCache, "Key exists in client cache.");
                    // A client hit records the stored version and the live object; nothing is
                    // deserialized on this path.
                    version = clientEntry.Version;
                    obj = clientEntry.Value;
                    hitType = InProcHitType.ClientCache;
                    // The shortcut applies only when the read does not lock, the interval is
                    // positive and the entry is no older than the interval. With a 1 s interval,
                    // an entry aged exactly 1.0 s qualifies because the test is <=, while one aged
                    // 1.1 s goes to the server.
                    if (!lockObj && coherencyInterval > TimeSpan.Zero && clientEntry.Age <= coherencyInterval)
                    {
                        Log.InProcCacheRequest(InProcCacheOutcome.WithinCoherencyInterval);
                        inCoherencyInterval = true;
                    }
                }
            }

            // The network cache is checked only when the client cache produced no hit, either
            // because it missed or because the usage mode skipped it.
            if (hitType == InProcHitType.None)
            {
                var netEntry = _netCache.Get(ref objectKey);
                if (netEntry != null)
                {
                    _logger.LogTrace(LoggingEvents.KeyInNetCache, "Key exists in network cache.");
                    version = netEntry.Version;
                    bytes = netEntry.Value;
                    hitType = InProcHitType.NetworkCache;
                    // The bytes are deserialized here only when the entry will be returned without
                    // contacting the server. Otherwise they are kept raw, and CreateCacheResponse
                    // deserializes them only if the server confirms that version.
                    if (!lockObj && coherencyInterval > TimeSpan.Zero && netEntry.Age <= coherencyInterval)
                    {
                        Log.InProcCacheRequest(InProcCacheOutcome.WithinCoherencyInterval);
                        obj = Deserialize(bytes).Item1;
                        inCoherencyInterval = true;
                    }
                }
            }

            if (hitType == InProcHitType.None)
            {
                _logger.LogTrace(LoggingEvents.InprocCacheMiss, "Object not in in-proc client or network caches.");
            }

            // Bytes are filled only for network-cache hits. Object is filled for client hits and
            // for network hits inside the interval, so consumers must check HitType before using
            // either.
            return new InProcResult
            {
                Version = version,
                Object = obj,
                Bytes = bytes,
                InCoherencyInterval = inCoherencyInterval,
                HitType = hitType
            };
        }

        /// <summary>
        /// Turns a server read reply into the caller's response and keeps both local caches in step
        /// with it: a confirmed version reuses the local copy, a new version replaces it, and
        /// not-found drops it. Lock and pending read-through states become result codes the retry
        /// loops recognise, and any other error code throws.
        /// </summary>
        CacheResponse<TKey, TValue> CreateCacheResponse(
            ReadResponse readResponse,
            TKey key,
            ref ObjectKey objectKey,
            ref InProcResult inProc,
            LockToken lockToken,
            ref ReadOptions readOptions)
        {
            CacheResponse<TKey, TValue> response;
            switch (readResponse.ErrorCode)
            {
                case ErrorCode.Success:
                    // Only logged; the stale local copy is handled by the last branch below, which
                    // takes the full object from the reply.
                    if (inProc.HitType != InProcHitType.None && inProc.Version != readResponse.Version)
                    {
                        _logger.LogTrace(LoggingEvents.InprocStale, "In-process version was out-of-date. Full object retrieved.");
                    }

                    // The client-cache version was confirmed, so the cached instance is returned
                    // as CheckedHit and its entry is touched. The reply's lock token and flags are
                    // passed through, so a locking read that hits here still returns its new lock.
                    if (inProc.HitType == InProcHitType.ClientCache && inProc.Version == readResponse.Version)
                    {
                        Log.InProcCacheRequest(InProcCacheOutcome.Hit);
                        _logger.LogTrace(LoggingEvents.InProcCurrent, "Client cache version was up-to-date.");
                        _clientCache.Touch(ref objectKey);
                        response = new CacheResponse<TKey, TValue>(ServerResult.Retrieved, "read", key, inProc.Object, InProcCacheResult.CheckedHit, inProc.Version, readResponse.LockToken, readResponse.ResultFlags);
                    }
                    else if (inProc.HitType == InProcHitType.NetworkCache && inProc.Version == readResponse.Version)
                    {
                        Log.InProcCacheRequest(InProcCacheOutcome.Hit);
                        _logger.LogTrace(LoggingEvents.NetCacheCurrent, "Network cache version was up-to-date.");
                        _netCache.Touch(ref objectKey);
                        (TValue cachedValue, _) = Deserialize(inProc.Bytes);
                        response = new CacheResponse<TKey, TValue>(ServerResult.Retrieved, "read", key, cachedValue, InProcCacheResult.CheckedHit, inProc.Version, readResponse.LockToken, readResponse.ResultFlags);
                    }
                    else
                    {
                        // Miss or stale copy: the reply's ObjectData is deserialized, and the
                        // reply's version, not the old local one, goes into the response.
                        Log.InProcCacheRequest(InProcCacheOutcome.Miss);
                        (TValue value, int size) = Deserialize(readResponse.ObjectData);
                        response = new CacheResponse<TKey, TValue>(ServerResult.Retrieved, "read", key, value, InProcCacheResult.Miss, readResponse.Version, readResponse.LockToken, readResponse.ResultFlags);

                        // Deep copy requests must not share the returned instance with the client cache.
                        if (readOptions.ClientCacheUsage != ClientCacheUsage.ReturnDeepCopy && readOptions.ClientCacheUsage != ClientCacheUsage.OverrideCoherencyIntervalDeepCopy)
                        {
                            // The client cache records the size figure reported by Deserialize;
                            // for a byte[] cache that figure is the array length.
                            _clientCache.Set(ref objectKey, value, readResponse.Version, size);
                        }
                        // The network cache is refreshed with the raw reply bytes even for
                        // deep-copy reads, so a later read can rebuild an object from them without
                        // a full transfer.
                        _netCache.Set(ref objectKey, readResponse.ObjectData, readResponse.Version);
                    }
                    break;
                case ErrorCode.ObjectNotFound:
                    InProcCacheResult inProcResult = InProcCacheResult.Miss;
                    // A non-empty local version means one of the local caches held the key, so
                    // both are cleared and the response says Removed. Otherwise the response is a
                    // plain Miss.
                    if (inProc.Version != VersionToken.Empty)
                    {
                        _clientCache.Remove(ref objectKey);
                        _netCache.Remove(ref objectKey);
                        inProcResult = InProcCacheResult.Removed;
                    }
                    response = new CacheResponse<TKey, TValue>(ServerResult.NotFound, key, inProcResult, "read");
                    break;
                case ErrorCode.ObjectLocked:
                    // With no lock token the caller was trying to take a new lock, so the result
                    // is AlreadyLockedError, which the exclusive queue retries. With a token the
                    // caller was refreshing an existing lock, which is never queued.
                    if (lockToken.IsEmpty)
                    {
                        response = new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, key, InProcCacheResult.NotUsed, "read and lock");
                    }
                    else
                    {
                        response = new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, key, InProcCacheResult.NotUsed, "read and refresh lock");
                    }
                    break;
                case ErrorCode.ObjectReading:
                    // A read-through for this key is in progress elsewhere. ReadOrAdd responds by
                    // polling, and the exclusive queue retries on this result after the retry
                    // interval.
                    response = new CacheResponse<TKey, TValue>(ServerResult.ReadThroughPending, key, InProcCacheResult.NotUsed, "read or add");
                    break;
                default:
                    // Any other code closes the trace span and throws, with the key's ToString in
                    // the exception message.
                    Log.AccessObjectStop(readResponse.ErrorCode);
                    _logger.LogError(LoggingEvents.BadRetrieveResponse, "Unexpected read response: {ErrorCode}", readResponse.ErrorCode);
                    throw AldatorException.GetException("read", (int)readResponse.ErrorCode, key.ToString());
            }
            return response;
        }

        /// <summary>
        /// Asynchronously reads an object from the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> ReadAsync(TKey key,
                                                           ReadOptions options = default,
                                                           CancellationToken cancellationToken = default)
        {
            // The scope object is disposed after the logger scope that wraps it, because using
            // declarations unwind in reverse order.
            using var loggerScope = LoggerScope.Get(_logger, nameof(ReadAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            CacheResponse<TKey, TValue> response;
            // When the server raises read-through events, a plain read becomes a ReadOrAdd with no
            // factory, which sets RemoteReadThrough on the read instead of returning a local
            // NotFound decision.
            if (_useServiceEventForReadThrough)
            {
                // The cast selects the overload whose first parameter is the async factory, so the
                // key lands in the second parameter.
                response = await ReadOrAddAsync((Func<TKey, Task<ValueFactoryResult<TValue>>>)null, key, options, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                response = await ReadInternalAsync(key, options, ReadFlags.None, LockToken.Empty, AccessOperation.Read, cancellationToken).ConfigureAwait(false);
            }
            _logger.LogInformation(LoggingEvents.ReadAsyncComplete, "ReadAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// First half of the per-key queue. Under the dictionary lock it finds or creates the key's
        /// synchronizer and counts this request, so the entry cannot be removed while this caller
        /// is still queued. The waiting and retrying happen in the second overload.
        /// </summary>
        Task<CacheResponse<TKey, TValue>> EnqueueExclusiveRequestAsync(TKey key,
                                                                       Func<Task<CacheResponse<TKey, TValue>>> lockingOperation,
                                                                       CancellationToken ct)
        {
            PendingExclusiveRequestSynchronizer synchronizer;
            // Keep track of each pending locking request on the client per key
            lock (_pendingExclusiveRequestsByKey)
            {
                // TryGetValue and Add run under the same lock, so finding or creating an entry is
                // atomic across threads and each key has at most one synchronizer at a time.
                if (!_pendingExclusiveRequestsByKey.TryGetValue(key, out synchronizer))
                {
                    // No previous pending request for this key. Add new synchronizer and
                    // dictionary entry.
                    synchronizer = new PendingExclusiveRequestSynchronizer()
                    {
                        Mutex = new SemaphoreSlim(1)
                    };
                    // The semaphore starts with one free slot, so exactly one caller per key at a
                    // time runs the locking operation against the server.
                    _pendingExclusiveRequestsByKey.Add(key, synchronizer);
                }
                // Counted before the lock is released. The finally block of the second overload
                // takes the count back once this request has run.
                ++synchronizer.PendingExclusiveRequestCount;
            }

            // The task is returned without awaiting it here, so the count increment above happens
            // synchronously on the caller's thread before any waiting.
            return EnqueueExclusiveRequestAsync(key, synchronizer, lockingOperation, ct);
        }

        /// <summary>
        /// Waits for the key's semaphore, then calls lockingOperation repeatedly until the result
        /// is neither AlreadyLockedError nor ReadThroughPending, pausing for the retry interval
        /// between attempts. Only one caller per key on this instance talks to the server at a
        /// time. Afterwards it drops its count and releases the semaphore, and the last caller out
        /// removes and disposes the synchronizer.
        /// </summary>
        async Task<CacheResponse<TKey, TValue>> EnqueueExclusiveRequestAsync(TKey key, 
            PendingExclusiveRequestSynchronizer synchronizer,
            Func<Task<CacheResponse<TKey, TValue>>> lockingOperation,
            CancellationToken ct)
        {
            _logger.LogTrace(LoggingEvents.WaitForExclusiveAsync, "Waiting for exclusive access among callers of this cache instance.");

            // Wait until we have access to this key
            await synchronizer.Mutex.WaitAsync(ct).ConfigureAwait(false);

            _logger.LogTrace(LoggingEvents.DoneWaitingForExclusiveAsync, "Exclusive access obtained for this cache instance. Polling service.");
            try
            {
                // Send request to server until we find out that the object is not in the locked state.
                CacheResponse<TKey, TValue> response;
                // The loop has no attempt limit; it ends only on a non-retryable result, on
                // cancellation, or when the operation throws.
                while (true)
                {
                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogDebug(LoggingEvents.ExclusivePollingCanceled, "Cancellation requested by caller.");
                        ct.ThrowIfCancellationRequested();
                    }

                    // A lock held elsewhere gives AlreadyLockedError, and a read-through in
                    // progress gives ReadThroughPending. Any other outcome, including NotFound and
                    // errors mapped to results, is returned as it is.
                    response = await lockingOperation().ConfigureAwait(false);

                    if (response.Result != ServerResult.AlreadyLockedError &&
                        response.Result != ServerResult.ReadThroughPending)
                    {
                        break;
                    }

                    // The delay honours the token, so cancelling during the wait ends the call
                    // with a cancellation exception instead of another attempt.
                    await Task.Delay(_lockRetryInterval, ct).ConfigureAwait(false);
                }
                return response;
            }
            finally
            {
                // This was the last ref, remove entry from table
                bool removeSynchronizer = false;
                // The decrement and removal happen under the same lock as the increment. A new
                // request therefore either finds this entry and raises its count, or finds it gone
                // and creates a fresh one.
                lock (_pendingExclusiveRequestsByKey)
                {
                    synchronizer.PendingExclusiveRequestCount--;

                    if (synchronizer.PendingExclusiveRequestCount == 0)
                    {
                        // An entry missing while the count reaches zero means the count and the
                        // dictionary disagree, which is reported as an exception.
                        if (!_pendingExclusiveRequestsByKey.Remove(key))
                        {
                            throw new InvalidOperationException("Synchronizer for locking request is missing.");
                        }
                        removeSynchronizer = true;
                    }
                }

                // Allow next coroutine to access this key
                synchronizer.Mutex.Release();

                // Only the last holder disposes the semaphore, and only after releasing it. A
                // request arriving later gets a fresh synchronizer from the dictionary, so it
                // never sees this disposed one.
                if (removeSynchronizer)
                {
                    synchronizer.Mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Attempts to read the object with the specified key, but if it doesn't exist, invokes the specified
        /// callback to provide the object and then atomically adds it to the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">Async callback invoked to provide the object if it needs to be added.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and
        /// ReadOrAddAsync should treat this case as a "not found" error.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public Task<CacheResponse<TKey, TValue>> ReadOrAddAsync(TKey key, 
                                                                Func<TValue> valueFactory, 
                                                                ReadOptions options = default,
                                                                CancellationToken cancellationToken = default)
        {
            // Checked here because the wrapping lambda would otherwise postpone the failure until
            // the first miss calls the factory.
            if (valueFactory == null)
            {
                throw new ArgumentNullException(nameof(valueFactory));
            }

            // Adapts the simple factory: the key is ignored, and the value is wrapped with no
            // create policy and no tags, so AddAsync later falls back to the cache's default
            // policy.
            return ReadOrAddAsync(key, (k) => new ValueFactoryResult<TValue>(valueFactory(), null, null), options, cancellationToken);
        }

        /// <summary>
        /// Attempts to read the object with the specified key, but if it doesn't exist, invokes the specified factory
        /// method callback to create a newly-created instance and then atomically adds it to the cache. The operation
        /// will optionally apply the <see cref="CreatePolicy"/> to the newly-created object (to set the timeout, for example).
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">Callback invoked to create an instance of the object to add in case of cache miss.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and
        /// ReadOrAddAsync should treat this case as a "not found" error.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public Task<CacheResponse<TKey, TValue>> ReadOrAddAsync(TKey key, 
                                                                Func<TKey, ValueFactoryResult<TValue>> valueFactory,
                                                                ReadOptions options = default,
                                                                CancellationToken cancellationToken = default)
        {
            if (valueFactory == null)
            {
                throw new ArgumentNullException(nameof(valueFactory));
            }

            // Adapts a synchronous factory to the async form. An exception thrown by the factory
            // becomes a faulted task, so the core method's catch blocks see it on await, exactly
            // as they would for an async factory failure.
            return ReadOrAddAsync((k) => 
            {
                try
                {
                    return Task.FromResult(valueFactory(k));
                }
                catch (Exception e)
                {
                    return Task.FromException<ValueFactoryResult<TValue>>(e);
                }
            },
                key, options, cancellationToken);
        }

        /// <summary>
        /// Attempts to read the object with the specified key, but if it doesn't exist, invokes the specified
        /// callback to provide the object and then atomically adds it to the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="asyncValueFactory">Async callback invoked to provide the object if it needs to be added.
        /// The Task returns either the object to add, or null to indicate that no object is to be added and
        /// ReadOrAddAsync should treat this case as a "not found" error.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> ReadOrAddAsync(Func<TKey, Task<ValueFactoryResult<TValue>>> asyncValueFactory, TKey key,
                                                                ReadOptions options = default,
                                                                CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(ReadOrAddAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // A null factory is accepted only in the service-event read-through mode. In that mode
            // the RemoteReadThrough flag is added below, and the server, not this client, is asked
            // to handle misses.
            if (asyncValueFactory == null && !_useServiceEventForReadThrough)
            {
                throw new ArgumentNullException(nameof(asyncValueFactory));
            }

            // ForceReadThrough is sent on every read of this operation, including the retries
            // after a failed add.
            var readFlags = ReadFlags.ForceReadThrough;
            if (asyncValueFactory == null && _useServiceEventForReadThrough)
            {
                readFlags |= ReadFlags.RemoteReadThrough;
            }

            CacheResponse<TKey, TValue> response;
            // Loops until there is a definite result. A retrieval returns, an add that lost to
            // another client's add reads again, and a pending read-through waits and then reads
            // again.
            while (true)
            {
                response = await ReadInternalAsync(key, options, readFlags, LockToken.Empty, AccessOperation.ReadOrAdd, cancellationToken).ConfigureAwait(false);
                switch (response.Result)
                {
                    case ServerResult.Retrieved:
                        // We got an object, so return the response.
                        _logger.LogInformation(LoggingEvents.ReadOrAddAsyncComplete, "ReadOrAddAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                        return response;
                    case ServerResult.NotFound:
                        _logger.LogTrace(LoggingEvents.ReadOrAddAsyncCallingFactory, "Object not found, calling valueFactory to create object");

                        ValueFactoryResult<TValue> factoryResult = null;

                        // Call the user's factory function to create the object that we'll use to populate the
                        // cache in case of a miss.
                        try
                        {
                            // A null result, or a result with a null value, is turned into
                            // ObjectNotFoundException so it follows the same path as a factory
                            // that throws that exception itself.
                            factoryResult = await asyncValueFactory(key).ConfigureAwait(false);
                            if (factoryResult == null || factoryResult.ValueToAdd == null)
                            {
                                throw new ObjectNotFoundException();
                            }
                        }
                        catch (ObjectNotFoundException)
                        {
                            // Exception indicates that the callback determined that the object doesn't exist, so
                            // return NotFound to the caller and ensure that the object is removed from the cache
                            // if it exists in the cache.
                            _logger.LogDebug(LoggingEvents.ReadOrAddAsyncFactoryNoValue, "valueFactory did not return a value to add.");

                            // The remove's own result is discarded, and the caller gets NotFound
                            // with Removed whatever the grid held. The remove also clears both
                            // local caches for the key.
                            await RemoveAsync(key, cancellationToken).ConfigureAwait(false); 
                            _logger.LogInformation(LoggingEvents.ReadOrAddAsyncComplete, "ReadOrAddAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, ServerResult.NotFound);
                            return new CacheResponse<TKey, TValue>(ServerResult.NotFound, key, InProcCacheResult.Removed, "read or add");
                        }
                        catch
                        {
                            // Application callback generated an exception
                            _logger.LogWarning(LoggingEvents.ReadOrAddAsyncFactoryThrew, "Unhandled exception thrown from supplied valueFactory callback.");
                            // The factory's exception is rethrown unchanged after the same remove,
                            // so a failing source leaves nothing for the key in the grid or in the
                            // local caches.
                            await RemoveAsync(key, cancellationToken).ConfigureAwait(false);
                            throw;
                        }

                        // The object doesn't exist, so try to add it.
                        CacheResponse<TKey, TValue> addResponse = await AddAsync(key, factoryResult.ValueToAdd, factoryResult.CreatePolicy, factoryResult.Tags, cancellationToken).ConfigureAwait(false);

                        // AddAsync uses ObjMustNotExist, so if another client added the key in the
                        // meantime the result is AlreadyExistsError rather than an overwrite of
                        // that client's value.
                        switch (addResponse.Result)
                        {
                            case ServerResult.Added:
                                // We added the object, so return success to the caller.
                                _logger.LogInformation(LoggingEvents.ReadOrAddAsyncComplete, "ReadOrAddAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, ServerResult.Added);
                                // Built from the factory's value plus the add's version and lock
                                // token, because put responses carry no value of their own.
                                return new CacheResponse<TKey, TValue>(ServerResult.Added, "read or add", key, factoryResult.ValueToAdd, addResponse.InProcCacheResult, addResponse.Version, addResponse.LockToken, ReadResultFlags.None);
                            case ServerResult.AlreadyExistsError:
                                // Object was added by another client, so retry the Read call.
                                continue;
                            default:
                                // Any other add result, for example AlreadyLockedError, is treated as
                                // unexpected and throws.
                                throw new InvalidOperationException($"Unexpected response {addResponse.Result} when adding object during ReadOrAdd operation");
                        }
                    case ServerResult.ReadThroughPending:
                        {
                            // Some other caller is already issuing a read-through call to our handler. Since we
                            // don't require exclusive lock on the object, don't try to issue another callback.
                            // Instead, wait until that request completes. If multiple callers arrive, they all
                            // wait for the same completion task to avoid repeating the invocation.
                            Task<object> pollCompletionTask = null;
                            bool issuedRequest = false;

                            // Save completion task in dictionary
                            TaskCompletionSource<object> pollerCompletionSource = null;
                            // The check and the insert share one lock, so exactly one caller per
                            // key becomes the poller and every later arrival receives the poller's
                            // task. The dictionary is shared with the blocking ReadOrAdd path.
                            lock (_pendingReadThroughsByKey)
                            {
                                if (!_pendingReadThroughsByKey.TryGetValue(key, out pollCompletionTask))
                                {
                                    issuedRequest = true;
                                    pollerCompletionSource = new TaskCompletionSource<object>();
                                    _pendingReadThroughsByKey.Add(key, pollerCompletionSource.Task);
                                }
                            }

                            if (issuedRequest)
                            {
                                _logger.LogTrace(LoggingEvents.ReadOrAddAsyncStartPolling, "Polling to wait for another client to finish add operation.");

                                // We're the first waiter for this object, so it's our job to poll the service
                                // until the other caller finishes the add operation. Any other waiters will wait
                                // on the completion task we store in _pendingReadThroughsByKey above.
                                CacheResponse<TKey, TValue> pollResponse = null;
                                try
                                {
                                    while (true)
                                    {
                                        // Wait until the object is no longer in the ReadThroughPending state
                                        ReadFlags pollFlags = ReadFlags.IsReadThroughPoll | ReadFlags.ForceReadThrough;
                                        // Each poll is a full read through ReadInternalAsync, so
                                        // when it finally returns Retrieved the local caches have
                                        // already been refreshed with the new object.
                                        pollResponse = await ReadInternalAsync(key, options, pollFlags, LockToken.Empty, AccessOperation.ReadThroughPoll, cancellationToken).ConfigureAwait(false);
                                        if (pollResponse.Result != ServerResult.ReadThroughPending)
                                        {
                                            _logger.LogTrace(LoggingEvents.ReadOrAddAsyncDonePolling, "Polling complete.");
                                            break;
                                        }
                                        // Polls are spaced by the same retry interval that the
                                        // exclusive queue uses.
                                        await Task.Delay(_lockRetryInterval).ConfigureAwait(false);
                                    }
                                }
                                finally
                                {
                                    // Remove pending request entry
                                    lock (_pendingReadThroughsByKey)
                                    {
                                        // The entry is removed before the completion source is
                                        // signalled. A waiter that wakes and reads again therefore
                                        // cannot find the finished task, and installs a new one if
                                        // the read is still pending.
                                        if (!_pendingReadThroughsByKey.Remove(key))
                                        {
                                            throw new InvalidOperationException("Completion task for read-through request is missing.");
                                        }
                                    }

                                    // Allow other waiters to proceed and complete the operation as needed.
                                    pollerCompletionSource.SetResult(null);
                                }

                                // Return a response to this caller.
                                if (pollResponse.Result == ServerResult.Retrieved)
                                {
                                    _logger.LogInformation(LoggingEvents.ReadOrAddAsyncComplete, "ReadOrAddAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, pollResponse.Result);
                                    return pollResponse;
                                }
                                else if (pollResponse.Result == ServerResult.NotFound)
                                {
                                    _logger.LogInformation(LoggingEvents.ReadOrAddAsyncComplete, "ReadOrAddAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, pollResponse.Result);
                                    return pollResponse;
                                }
                                else
                                {
                                    // Any other poll result, for example an AlreadyLockedError, is
                                    // still handed back to the caller after the warning instead of
                                    // throwing.
                                    _logger.LogWarning(LoggingEvents.ReadOrAddAsyncBadPollingResult, "Received unexpected server result {ServerResult} while polling for read-through completion for {CacheName} - {keyName}.", pollResponse.Result, Name, key);
                                    return pollResponse;
                                }
                            }
                            else
                            {
                                _logger.LogTrace(LoggingEvents.ReadOrAddAsyncWaitingForPoller, "Waiting for another caller to finish add operation.");
                                // Non-pollers only wait for the poller to finish. They then break
                                // out of the switch and loop back to read for themselves, rather
                                // than sharing the poller's response.
                                await pollCompletionTask.ConfigureAwait(false);
                            }
                            break;
                        }
                    default:
                        // A first read result other than Retrieved, NotFound or
                        // ReadThroughPending, for example AlreadyLockedError, ends the call with
                        // an exception instead of a retry.
                        throw new InvalidOperationException($"Unexpected server result {response.Result} returned from server during ReadOrAddAsync.");
                }
            }
        }

        /// <summary>
        /// Reads an object from the cache exclusively, invoking a callback method to read an object from the database only 
        /// when the object is not present in the cache. At most one callback is issued for each key. Other clients concurrently
        /// trying to read the object will receive a result of <see cref="ServerResult.ReadThroughPending"/> until the callback
        /// finishes on the updating client or an error occurs.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">Callback invoked to provide the object if it needs to be added.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and
        /// ReadOrAddAsync should treat this case as a "not found" error.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public Task<CacheResponse<TKey, TValue>> ReadExclusiveOrAddAsync(TKey key, Func<TValue> valueFactory,
                                                                ReadOptions options = default,
                                                                CancellationToken cancellationToken = default)
        {
            // Wraps the simple factory the same way as the ReadOrAddAsync adapter: the key is
            // ignored, and no policy or tags are supplied.
            return ReadExclusiveOrAddAsync(key, (k) => new ValueFactoryResult<TValue>(valueFactory(), null, null), options, cancellationToken);
        }

        /// <summary>
        /// Reads an object from the cache exclusively, invoking a callback method to read an object from the database only 
        /// when the object is not present in the cache. At most one callback is issued for each key. Other clients concurrently
        /// trying to read the object will receive a result of <see cref="ServerResult.ReadThroughPending"/> until the callback
        /// finishes on the updating client or an error occurs.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">Callback invoked to provide the object if it needs to be added.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and this
        /// method should return the result of the read operation, which will be ObjectNotFound.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public Task<CacheResponse<TKey, TValue>> ReadExclusiveOrAddAsync(TKey key, Func<TKey, ValueFactoryResult<TValue>> valueFactory,
                                                                         ReadOptions options = default,
                                                                         CancellationToken cancellationToken = default)
        {
            // Converts synchronous factory failures into faulted tasks, so the core method's catch
            // blocks treat them exactly like async failures.
            return ReadExclusiveOrAddAsync((k) =>
            {
                try
                {
                    return Task.FromResult(valueFactory(k));
                }
                catch (Exception e)
                {
                    return Task.FromException<ValueFactoryResult<TValue>>(e);
                }
            },
                key, options, cancellationToken);
        }

        /// <summary>
        /// Reads an object from the cache exclusively, invoking a callback method to read an object from the database only 
        /// when the object is not present in the cache. At most one callback is issued for each key. The cached object is
        /// locked until the callback completes and the object is added to the cache or an error occurs in the callback. Other 
        /// clients concurrently trying to read the object will receive a result of <see cref="ServerResult.ReadThroughPending"/> until that point.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="asyncValueFactory">Async callback invoked to provide the object if it needs to be added.
        /// The Task returns either the object to add, or null to indicate that no object is to be added and this
        /// method should return the result of the read operation, which will be ObjectNotFound.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> ReadExclusiveOrAddAsync(Func<TKey, Task<ValueFactoryResult<TValue>>> asyncValueFactory, TKey key,
                                                                ReadOptions options = default,
                                                                CancellationToken cancellationToken = default)
        {
            // Null factory handling matches ReadOrAddAsync: a null factory is accepted only when
            // the server raises read-through events.
            if (asyncValueFactory == null && !_useServiceEventForReadThrough)
            {
                throw new ArgumentNullException(nameof(asyncValueFactory));
            }

            // ReadAndLock is combined with forced read-through, so a miss holds the key locked
            // while this client produces the value. Other readers see ReadThroughPending until the
            // add or the remove below finishes.
            var readFlags = ReadFlags.ReadAndLock | ReadFlags.ForceReadThrough;
            if (asyncValueFactory == null && _useServiceEventForReadThrough)
            {
                readFlags |= ReadFlags.RemoteReadThrough;
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(ReadExclusiveOrAddAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // Handle read then add on client.

            CacheResponse<TKey, TValue> response = await EnqueueExclusiveRequestAsync(key, async () =>
            {
                // Runs inside the per-key queue. When another client holds the key, the result is
                // AlreadyLockedError or ReadThroughPending, and the queue repeats this whole
                // lambda after the retry interval.
                CacheResponse<TKey, TValue> response = await ReadInternalAsync(key, options, readFlags, 
                    LockToken.Empty, AccessOperation.ReadOrAddExclusive, cancellationToken).ConfigureAwait(false);
                // Only NotFound leads to the factory. Any other read result is returned as it is,
                // including a successful locked read, whose lock token the caller then holds.
                if (response.Result == ServerResult.NotFound)
                {
                    _logger.LogTrace(LoggingEvents.ReadExOrAddAsyncCallingFactory, "Object not found, calling valueFactory to create object");

                    ValueFactoryResult<TValue> factoryResult = null;

                    // Call the user's factory function to create the object that we'll use to populate the
                    // cache in case of a miss.
                    try
                    {
                        // The factory runs while the read's lock is held, so other clients wait on
                        // this key for as long as the factory takes.
                        factoryResult = await asyncValueFactory(key).ConfigureAwait(false);
                        if (factoryResult == null || factoryResult.ValueToAdd == null)
                        {
                            throw new ObjectNotFoundException();
                        }
                    }
                    catch (ObjectNotFoundException)
                    {
                        // Exception indicates that the callback determined that the object doesn't exist, so
                        // return NotFound to the caller and ensure that the object is removed from the cache
                        // if it exists in the cache.
                        _logger.LogDebug(LoggingEvents.ReadExOrAddAsyncFactoryNoValue, "valueFactory did not return a value to add.");

                        // This causes the lock to be released
                        await RemoveAsync(key, cancellationToken).ConfigureAwait(false);
                        return new CacheResponse<TKey, TValue>(ServerResult.NotFound, key, InProcCacheResult.Removed, "read or add exclusive");
                    }
                    catch
                    {
                        // Application callback generated an exception
                        _logger.LogWarning(LoggingEvents.ReadExOrAddAsyncFactoryThrew, "Unhandled exception thrown from supplied valueFactory callback.");
                        // This causes the lock to be released
                        await RemoveAsync(key, cancellationToken).ConfigureAwait(false);
                        throw;
                    }

                    // The object doesn't exist, so try to add it.
                    CacheResponse<TKey, TValue> addResponse = await AddAsync(key, factoryResult.ValueToAdd, factoryResult.CreatePolicy, factoryResult.Tags, cancellationToken).ConfigureAwait(false);

                    // We unlock the object after the AddAsync, even if it doesn't succeed, so we need to 
                    // propagate the result code. However, if we get an AlreadyExists error, it means we 
                    // raced with someone else while creating the object, so convert the result to a
                    // pending result to signal the caller to retry.
                    if (addResponse.Result == ServerResult.AlreadyExistsError)
                    {
                        // ReadThroughPending is one of the two results the queue retries, so the
                        // whole read-then-add runs again after the retry interval and normally
                        // finds the object the other client added.
                        return new CacheResponse<TKey, TValue>(ServerResult.ReadThroughPending, key, InProcCacheResult.NotUsed, "read or add exclusive");
                    }
                    return new CacheResponse<TKey, TValue>(ServerResult.Added, "read or add exclusive", key, factoryResult.ValueToAdd, addResponse.InProcCacheResult, addResponse.Version, addResponse.LockToken, ReadResultFlags.None);
                }
                return response;
            }, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(LoggingEvents.ReadExclusiveOrAddAsyncDone, "ReadExclusiveOrAddAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }


        /// <summary>
        /// Reads an object from the cache and locks it.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> ReadExclusiveAsync(TKey key,
                                                                    ReadOptions options = default,
                                                                    CancellationToken cancellationToken = default)
        {            
            if (_useServiceEventForReadThrough)
            {
                throw new InvalidOperationException("Cannot exclusively lock object in a cache that raises service events to handle read-through operations.");
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(ReadExclusiveAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // Queued per key, so AlreadyLockedError results are retried every lock retry interval
            // until the lock is granted or the token is cancelled. A NotFound result ends the wait
            // at once.
            var response = await EnqueueExclusiveRequestAsync(key, 
                () => ReadInternalAsync(key, options, ReadFlags.ReadAndLock, LockToken.Empty, AccessOperation.ReadExclusive, cancellationToken), 
                cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.ReadExclusiveAsyncDone, "ReadExclusiveAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Tries to read an object from the cache and lock it.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> TryReadExclusiveAsync(TKey key,
                                                                    ReadOptions options = default,
                                                                    CancellationToken cancellationToken = default)
        {
            if (_useServiceEventForReadThrough)
            {
                throw new InvalidOperationException("Cannot exclusively lock object in a cache that raises service events to handle read-through operations.");
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(TryReadExclusiveAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // The same locking read without the queue: a lock held elsewhere returns immediately
            // as AlreadyLockedError instead of being retried.
            CacheResponse<TKey, TValue> response = await ReadInternalAsync(key, options, ReadFlags.ReadAndLock, LockToken.Empty, 
                AccessOperation.ReadExclusive, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.TryReadExclusiveAsyncDone, "TryReadExclusiveAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Reads an object from the cache that is already locked, and optionally extends the lock for the
        /// timeout supplied when the object was initially locked.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        /// <remarks>The object is unlocked when the original lock holder puts or removes the object from
        /// the cache, or it can be unlocked using releaseExclusiveLock.
        /// In the first case, when the object is replaced or removed, the method <see cref="UpdateAndReleaseExclusiveAsync(TKey, TValue, LockToken, UpdatePolicy, IEnumerable{string}, CancellationToken)"/>
        /// is used to force the object to release its lock.
        /// The 'options.FastReadVersion' parameter is ignored when locking an object.</remarks>
        public async Task<CacheResponse<TKey, TValue>> ReadLockedAsync(TKey key, LockToken lockToken,
                                                                ReadOptions options = default, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(ReadLockedAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // Sending the caller's token with ReadAndLock makes CreateCacheResponse report an
            // object locked by someone else as AlreadyLockedError for a refresh.
            CacheResponse<TKey, TValue> response = await ReadInternalAsync(key, options, ReadFlags.ReadAndLock, lockToken, AccessOperation.ReadLocked, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.ReadLockedAsyncDone, "ReadLockedAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Shared by all async add and update calls. It encodes the key, builds the property spec
        /// from the value and tags, serializes into a MemoryManager stream, checks the policy's
        /// dependencies and sends one put. CreateCacheResponse then updates the local caches from
        /// that same stream before it is disposed. The flags select add, update, lock or version
        /// behaviour.
        /// </summary>
        async Task<CacheResponse<TKey, TValue>> PutInternalAsync(TKey key, TValue value, PutFlags putflags, string operation,
                                                                    CreatePolicy createPolicy, IEnumerable<string> tags, 
                                                                    LockToken lockToken, VersionToken versionToken,
                                                                    AccessOperation traceOp, CancellationToken ct)
        {
            PutResponse putResponse = null;

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);
            // Built before serialization and sent with the put. It uses the tag dictionary, which
            // is created lazily on this first use.
            IStreamable propertySpec = await PropertySpecCollection.CreatePropertySpecAsync(TagDictionary, value, tags).ConfigureAwait(false);

            // The using statement below disposes memStream on the way out.
            using (var objStream = MemoryManager.GetStream())
            {
                // The delegate's size figure is kept for the client cache entry; the stream's
                // length, checked inside Serialize, is what is sent.
                int estimatedInProcSize = Serialize(value, objStream);

                // Dependencies are checked only when a policy is present. Update calls without an
                // UpdatePolicy pass null and skip this check.
                createPolicy?.CheckDependencies(this);
                putResponse = await Store.PutAsync(objKey, versionToken, lockToken, objStream, keyEncodingResult.EncodedKeyString,
                    propertySpec, putflags, createPolicy, 0, 0, ct).ConfigureAwait(false);
                // Called while the stream is still open, because the network cache update inside
                // CreateCacheResponse copies the stream's bytes with ToArray.
                CacheResponse<TKey, TValue> response = CreateCacheResponse(putResponse, key, value, objStream, ref objKey, operation, estimatedInProcSize);

                if (logging)
                {
                    var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.PutAsyncTime, "PutAsync operation completed in {Duration} ms", elapsedMilliseconds);
                }
                return response;
            }
        }

        /// <summary>
        /// Maps a put reply to a response. On success, the value just sent becomes the local copy
        /// under the new version, so a later read can be confirmed without transferring the object.
        /// Lock, exists and version failures leave the local copies alone.
        /// </summary>
        CacheResponse<TKey, TValue> CreateCacheResponse(
            PutResponse putResponse,
            TKey key,
            TValue value,
            MemoryStream objStream,
            ref ObjectKey objKey,
            string operation,
            int estimatedInProcSize)
        {
            switch (putResponse.ErrorCode)
            {
                case ErrorCode.Success:
                    // The value the caller passed is stored in the client cache together with the
                    // size figure from Serialize and the version the server assigned.
                    _clientCache.Set(ref objKey, value, putResponse.Version, estimatedInProcSize);
                    // Bytes go to the network cache only if it has capacity and the object fits.
                    // For example, with 1,000,000 bytes of capacity a 2,000,000-byte object is
                    // skipped, and a zero capacity skips every put.
                    if (_netCache.MaxMemory > 0 && _netCache.MaxMemory >= objStream.Length)
                    {
                        _netCache.Set(ref objKey, objStream.ToArray(), putResponse.Version);
                    }
                    ServerResult result;
                    // The server's result flags decide between Added and Updated, and AddOrUpdate
                    // can report either. ObjCreated is tested first.
                    if ((putResponse.PutResultFlags & PutResultFlags.ObjCreated) != 0)
                    {
                        result = ServerResult.Added;
                    }
                    else if ((putResponse.PutResultFlags & PutResultFlags.ObjUpdated) != 0)
                    {
                        result = ServerResult.Updated;
                    }
                    else
                    {
                        // A success reply with neither flag set throws instead of guessing which
                        // outcome occurred.
                        throw new NotImplementedException("Unexpected outcome.");
                    }
                    // Put responses carry no value. Callers that need one, such as ReadOrAdd, take
                    // it from what they sent.
                    return new CacheResponse<TKey, TValue>(
                        result,
                        operation,
                        key,
                        InProcCacheResult.Updated,
                        putResponse.Version,
                        putResponse.LockToken);
                case ErrorCode.ObjectLocked:
                    // Update and Add operations can fail if the object is already locked because
                    // doing so would bypass its exclusivity.
                    return new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectNotFound:
                    // Update operations can fail if object does not exist.
                    _clientCache.Remove(ref objKey);
                    return new CacheResponse<TKey, TValue>(ServerResult.NotFound, operation, key, InProcCacheResult.Removed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectAlreadyExists:
                    // Add operations fail if the object already exists.
                    return new CacheResponse<TKey, TValue>(ServerResult.AlreadyExistsError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.VersionMismatch:
                    // Add operation failed due to a concurrency violation.
                    return new CacheResponse<TKey, TValue>(ServerResult.VersionMismatchError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                default:
                    // Other codes throw, and the operation label passed in by the caller names the
                    // call in the exception message.
                    throw AldatorException.GetException(operation, (int)putResponse.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Asynchronously adds or updates an object in the cache. If the object exists, it is replaced. Otherwise, it is added.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="createPolicy">Object that specifies cache behavior for the object.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> AddOrUpdateAsync(TKey key, TValue value, CreatePolicy createPolicy = null,
                                                                  IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(AddOrUpdateAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);
 
            
            // A null policy falls back to the cache default, so every add-or-update carries a
            // policy and passes through the dependency check.
            CreatePolicy policy = createPolicy ?? _defaultCreatePolicy ;
            // PutFlags.None means no existence condition: the object is created or replaced, and
            // the result flags report which of the two happened.
            CacheResponse<TKey, TValue> response = await PutInternalAsync(key, value, PutFlags.None, "add or update", policy, tags, 
                LockToken.Empty, VersionToken.Empty, AccessOperation.AddOrUpdate, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.AddOrUpdateAsyncComplete, "AddOrUpdateAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously adds an object to the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="createPolicy">Optional <see cref="CreatePolicy"/> object that specifies parameters of the stored object. If not specified, the default policy
        /// set in the <see cref="CacheConfiguration"/> object is used.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> AddAsync(TKey key, TValue value, CreatePolicy createPolicy = null, 
                                                          IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(AddAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            CreatePolicy policy = createPolicy ?? _defaultCreatePolicy;
            // ObjMustNotExist turns an existing key into AlreadyExistsError instead of an
            // overwrite, which is what ReadOrAdd relies on to detect a concurrent add.
            CacheResponse<TKey, TValue> response = await PutInternalAsync(key, value, PutFlags.ObjMustNotExist, "add", policy, tags, 
                LockToken.Empty, VersionToken.Empty, AccessOperation.Add, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.AddAsyncComplete, "AddAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously adds a new object to the cache and locks it.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="createPolicy">Object that specifies cache behavior for the object.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> AddExclusiveAsync(TKey key, TValue value, CreatePolicy createPolicy = null,
                                                                   IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(AddExclusiveAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            CreatePolicy policy = createPolicy ?? _defaultCreatePolicy;
            // LockOnCreate asks for the new object to be locked by the same request, and the lock
            // token comes back in the response for a later update or release.
            CacheResponse<TKey, TValue> response = await PutInternalAsync(key, value, PutFlags.ObjMustNotExist | PutFlags.LockOnCreate, "add and lock", policy, tags, 
                LockToken.Empty, VersionToken.Empty, AccessOperation.AddExclusive, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.AddExclusiveAsyncComplete, "AddExclusiveAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously replaces an existing object in the cache. The object must not be locked.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="updatePolicy">Object that specifies changes to cache behavior for the object.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> UpdateAsync(TKey key, TValue value, UpdatePolicy updatePolicy = null,
                                                             IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(UpdateAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            (PutFlags putFlags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist, updatePolicy);
            // ProcessUpdatePolicy may have added UpdateTimeout to the flags. With no update policy
            // the put carries a null policy and skips the dependency check.
            CacheResponse<TKey, TValue> response = await PutInternalAsync(key, value, putFlags, "update", policy, tags, 
                LockToken.Empty, VersionToken.Empty, AccessOperation.Update, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.UpdateAsyncComplete, "UpdateAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously replaces an existing object in the cache. The object must be exclusively locked for reading or updating,
        /// and will be unlocked on success.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="updatePolicy">Object that specifies changes to cache behavior for the object.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> UpdateAndReleaseExclusiveAsync(TKey key, TValue value, LockToken lockToken,
                                                                   UpdatePolicy updatePolicy = null, IEnumerable<string> tags = null, 
                                                                   CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(UpdateAndReleaseExclusiveAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            (PutFlags putFlags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist | PutFlags.UpdateLockedObj | PutFlags.UnlockOnUpdate, 
                                                                            updatePolicy);
            // The caller's lock token is sent with UpdateLockedObj and UnlockOnUpdate, so a
            // successful update also releases the lock. An ObjectLocked reply comes back as
            // AlreadyLockedError.
            CacheResponse<TKey, TValue> response = await PutInternalAsync(key, value, putFlags, "update and release lock", policy, tags, 
                lockToken, VersionToken.Empty, AccessOperation.UpdateAndRelease, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.UpdateAndReleaseAsyncComplete, "UpdateAndReleaseExclusiveAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously replaces an existing object in the cache. The object must be exclusively locked for reading or updating,
        /// and will be remain locked on success.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="updatePolicy">Object that specifies changes to cache behavior for the object.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> UpdateAndRetainExclusiveAsync(TKey key, TValue value, LockToken lockToken,
                                                               UpdatePolicy updatePolicy = null, IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(UpdateAndRetainExclusiveAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            (PutFlags putFlags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist | PutFlags.UpdateLockedObj, updatePolicy);
            // Same request as the release variant except for UnlockOnUpdate, so after a successful
            // update the caller still holds the lock under its token.
            CacheResponse<TKey, TValue> response = await PutInternalAsync(key, value, putFlags, "update and retain lock", policy, tags, 
                lockToken, VersionToken.Empty, AccessOperation.UpdateAndRetain, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.UpdateAndRetainAsyncComplete, "UpdateAndRetainExclusiveAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously replaces an existing object in the cache, providing the version token for the 
        /// object currently in the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="version">Optimistic lock token.</param>
        /// <param name="updatePolicy">Object that specifies changes to cache behavior for the object.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> UpdateOptimisticAsync(TKey key, TValue value, VersionToken version,
                                                           UpdatePolicy updatePolicy = null, IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(UpdateOptimisticAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            (PutFlags putFlags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist | PutFlags.UpdateIfSameVersion, updatePolicy);
            // The version goes out with UpdateIfSameVersion. If the stored version differs, the
            // reply maps to VersionMismatchError and the local caches are left untouched.
            CacheResponse<TKey, TValue> response = await PutInternalAsync(key, value, putFlags, "update (optimistic)", policy, tags, 
                LockToken.Empty, version, AccessOperation.UpdateOptimistic, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.UpdateOptimisticAsyncComplete, "UpdateOptimisticAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Shared by the async removals. It refuses to take both tokens at once, sends one remove,
        /// and on Removed or NotFound clears both local caches, since in either case the grid no
        /// longer holds the key. Locked and version-mismatch results leave the local copies in
        /// place.
        /// </summary>
        async Task<CacheResponse<TKey, TValue>> RemoveInternalAsync(
            TKey key,
            RemoveFlags flags,
            LockToken lockToken,
            VersionToken versionToken,
            string operation,
            AccessOperation traceOp,
            CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            // Either could be empty
            if (!lockToken.IsEmpty && !versionToken.IsEmpty)
            {
                // The lock token and the version token are alternatives; each of the public
                // removals passes at most one of them.
                throw new ArgumentException($"Both lock and version tokens were supplied.");
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

            RemoveResponse response = await Store.RemoveAsync(objKey, versionToken, lockToken, flags, cancellationToken).ConfigureAwait(false);
            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.RemoveAsyncTime, "Removal completed in {Duration} ms", elapsedMilliseconds);
            }

            switch (response.ErrorCode)
            {
                case ErrorCode.Success:
                    _clientCache.Remove(ref objKey);
                    _netCache.Remove(ref objKey);
                    return new CacheResponse<TKey, TValue>(ServerResult.Removed, operation, key, InProcCacheResult.Removed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectNotFound:
                    _clientCache.Remove(ref objKey);
                    _netCache.Remove(ref objKey);
                    return new CacheResponse<TKey, TValue>(ServerResult.NotFound, operation, key, InProcCacheResult.Removed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectLocked:
                    // Remove operations can fail if the object is already locked because
                    // doing so would bypass its exclusivity.
                    return new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.VersionMismatch:
                    // Remove operation failed due to a concurrency violation.
                    return new CacheResponse<TKey, TValue>(ServerResult.VersionMismatchError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                default:
                    throw AldatorException.GetException(operation, (int)response.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Asynchronously removes an object from the cache, even if it is currently locked.
        /// </summary>
        /// <param name="key">Key of object to remove from the cache.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> RemoveAsync(TKey key, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(RemoveAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // RemoveFlags.None with no tokens removes even a locked object, as this method
            // promises. ReadOrAdd and the load handler use this to clear a key after a factory
            // miss.
            CacheResponse<TKey, TValue> response = await RemoveInternalAsync(key, RemoveFlags.None, LockToken.Empty, VersionToken.Empty, "remove", AccessOperation.Remove, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.RemoveAsyncComplete, "RemoveAsync {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously removes an object from the cache, if it is exclusively locked.
        /// </summary>
        /// <param name="key">Key of object to remove from the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> RemoveLockedAsync(TKey key, LockToken lockToken, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(RemoveLockedAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // RemoveLocked together with the caller's token removes an object that the caller has
            // locked.
            CacheResponse<TKey, TValue> response = await RemoveInternalAsync(key, RemoveFlags.RemoveLocked, lockToken, VersionToken.Empty, "remove locked", AccessOperation.RemoveLocked, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.RemoveLockedAsyncComplete, "RemoveLockedAsync {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Removes an object from the cache, providing the version token for the 
        /// object currently in the cache.
        /// </summary>
        /// <param name="key">Key of object to remove from the cache.</param>
        /// <param name="version">Optimistic lock token.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> RemoveOptimisticAsync(TKey key, VersionToken version, CancellationToken cancellationToken = default)
        {
            // An empty version is refused before any key is encoded or request is sent.
            if (version.IsEmpty)
            {
                throw new ArgumentException("Version token is empty.", nameof(version));
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(RemoveOptimisticAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            CacheResponse<TKey, TValue> response = await RemoveInternalAsync(key, RemoveFlags.RemoveIfSameVersion, LockToken.Empty, version, "remove (optimistic)", 
                AccessOperation.RemoveOptimistic, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.RemoveOptimisticAsyncComplete, "RemoveOptimisticAsync {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asks the server for a lock, or extends an existing one when the token is non-empty, and
        /// maps the reply. No branch touches the local caches, because locking does not change the
        /// stored object.
        /// </summary>
        async Task<CacheResponse<TKey, TValue>> AcquireLockInternalAsync(TKey key, LockToken lockToken, string operation,
                                                                   AccessOperation traceOp, CancellationToken cancellationToken)
        {
            // The trace span is opened here and closed right after the reply, before the switch,
            // so even the throwing default branch leaves it closed.
            Log.AccessObjectStart(key, traceOp);
            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

            AcquireLockResponse response = await Store.AcquireLockAsync(objKey, lockToken, cancellationToken).ConfigureAwait(false);
            Log.AccessObjectStop(response.ErrorCode);
            switch (response.ErrorCode)
            {
                case ErrorCode.Success:
                    // Don't touch cached copies.
                    return new CacheResponse<TKey, TValue>(ServerResult.Locked, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, response.LockToken);
                case ErrorCode.ObjectNotFound:
                    // Don't touch cached copies.
                    return new CacheResponse<TKey, TValue>(ServerResult.NotFound, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectLocked:
                    // Don't touch cached copies.
                    return new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                default:
                    throw AldatorException.GetException(operation, (int)response.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Asynchronously acquires exclusive locks on the key's associated object.
        /// </summary>
        /// <param name="key">Key of item to exclusively lock.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> GetExclusiveLockAsync(TKey key, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(GetExclusiveLockAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // Queued per key, so AlreadyLockedError is retried until the lock is obtained.
            // NotFound returns at once, so locking a missing key does not wait for it to appear.
            CacheResponse<TKey, TValue> response = await EnqueueExclusiveRequestAsync(key, 
                () => AcquireLockInternalAsync(key, LockToken.Empty, "acquire lock", AccessOperation.AcquireLock, cancellationToken), cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(LoggingEvents.GetExclusiveAsyncDone, "GetExclusiveLockAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously re-acquires exclusive locks on the key's associated object.
        /// </summary>
        /// <param name="key">Key of item to exclusively lock.</param>
        /// <param name="lockToken">Lock token to renew. If the token is valid, the method extends the lock.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> RefreshExclusiveLockAsync(TKey key, LockToken lockToken, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(RefreshExclusiveLockAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // Not queued: a refresh with a token is a single attempt, and its result goes back to
            // the caller directly.
            CacheResponse<TKey, TValue> response = await AcquireLockInternalAsync(key, lockToken, "refresh lock", AccessOperation.RefreshLock, cancellationToken).ConfigureAwait(false);

            // If the object is already locked, we got a new lock token.
            if (response.Result == ServerResult.AlreadyLockedError)
            {
                // For a token holder, a lock owned by someone else is reported as AlreadyLockedError
                // with an empty token, the same code that ReadLocked gives in that situation.
                response = new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, "refresh lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
            }
            _logger.LogInformation(LoggingEvents.RefreshLockAsyncDone, "RefreshExclusiveLockAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Asynchronously releases an exclusive lock previously acquired on the key's associated object.
        /// </summary>
        /// <param name="key">Key of item to release.</param>
        /// <param name="lockToken">Lock token for item locked by caller.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, TValue>> ReleaseExclusiveLockAsync(TKey key, LockToken lockToken, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(ReleaseExclusiveLockAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

            // Only the server's lock state changes; the object itself is unchanged, so the local
            // copies remain valid.
            ReleaseLockResponse response = await Store.ReleaseLockAsync(objKey, lockToken, cancellationToken).ConfigureAwait(false);
            CacheResponse<TKey, TValue> cacheResponse;
            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.ReleaseLockAsyncTime, "ReleaseExclusiveLockAsync completed in {Duration} ms", elapsedMilliseconds);
            }

            switch (response.ErrorCode)
            {
                case ErrorCode.Success:
                    // Don't touch cached copies.
                    cacheResponse = new CacheResponse<TKey, TValue>(ServerResult.Unlocked, "release lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                    break;
                case ErrorCode.ObjectNotFound:
                    // Don't touch cached copies.
                    cacheResponse = new CacheResponse<TKey, TValue>(ServerResult.NotFound, "release lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                    break;
                case ErrorCode.ObjectLocked:
                    // Don't touch cached copies.
                    cacheResponse = new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, "release lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                    break;
                default:
                    throw AldatorException.GetException("release lock", (int)response.ErrorCode, key.ToString());
            }
            _logger.LogInformation(LoggingEvents.ReleaseLockAsyncDone, "ReleaseExclusiveLockAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, cacheResponse.Result);
            return cacheResponse;
        }

        /// <summary>
        /// Asynchronously gets a <see cref="ObjectMetadata"/> object for the specified key.
        /// </summary>
        /// <param name="key">Object key.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task<CacheResponse<TKey, ObjectMetadata>> GetMetadataAsync(TKey key, CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(GetMetadataAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

            GetMetadataResponse response = await Store.GetMetadataAsync(objKey, cancellationToken).ConfigureAwait(false);
            CacheResponse<TKey, ObjectMetadata> cacheResponse;
            switch (response.ErrorCode)
            {
                case ErrorCode.Success:
                    // The metadata object is built from the reply's metadata and any additional
                    // parent keys, and keeps the Store reference passed in here.
                    var metadata = new ObjectMetadata(response.SydavanObjMetadata, response.AdditionalParentKeys, Store);
                    cacheResponse = new CacheResponse<TKey, ObjectMetadata>(ServerResult.Retrieved, "read metadata", key, metadata, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty, response.ResultFlags);
                    break;
                case ErrorCode.ObjectNotFound:
                    _clientCache.Remove(ref objKey);
                    cacheResponse = new CacheResponse<TKey, ObjectMetadata>(ServerResult.NotFound, key, InProcCacheResult.Removed, "read metadata");
                    break;
                default:
                    Log.AccessObjectStop(response.ErrorCode);
                    throw AldatorException.GetException("read metadata", (int)response.ErrorCode, key.ToString());
            }

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.GetMetaAsyncTime, "GetMetadataAsync completed in {Duration} ms", elapsedMilliseconds);
            }
            _logger.LogInformation(LoggingEvents.GetMetaAsyncDone, "GetMetadataAsync of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, cacheResponse.Result);
            return cacheResponse;
        }

        /// <summary>
        /// Performs an asynchronous Clear operation on a cache, removing all objects.
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public async Task ClearAsync(CancellationToken cancellationToken = default)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(ClearAsync), Name);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }
            // The clear is addressed by Id alone, so every object stored under this cache's app id
            // is removed on the server.
            var response = await Store.ClearAsync(Id, cancellationToken).ConfigureAwait(false);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.ClearAsyncTime, "ClearAsync completed in {Duration} ms", elapsedMilliseconds);
            }
            // Any non-success code throws, with an empty key string in the message because no
            // single key is involved.
            if (response.ErrorCode != ErrorCode.Success)
            {
                throw AldatorException.GetException("clear cache", (int)response.ErrorCode, string.Empty);
            }
            else
            {
                _logger.LogInformation(LoggingEvents.ClearAsyncDone, "ClearAsync of {CacheName} completed successfully.", Name);
            }
        }

        /// <summary>
        /// Asynchronously retrieves the number of objects in the cache.
        /// </summary>
        /// <returns>Task that returns the number of objects.</returns>
        public async Task<long> QueryObjectCountAsync()
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(QueryObjectCountAsync), Name);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }
            // Counted on the server by Id; only the number comes back, and no objects are
            // transferred or cached.
            long count = await Store.CountAsync(Id, null).ConfigureAwait(false);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.QueryCountAsyncTime, "QueryObjectCountAsync completed in {Duration} ms", elapsedMilliseconds);
            }
            _logger.LogInformation(LoggingEvents.QueryCountAsyncDone, "QueryObjectCountAsync of {CacheName} completed successfully ({count} objects).", Name, count);

            return count;
        }

        /// <summary>
        /// Turns a server key query for this Id into typed keys. String-encoded keys are recovered
        /// through the encoder with Store's help, and keys whose string cannot be recovered are
        /// skipped. Other encoders decode the key bytes directly.
        /// </summary>
        internal async Task<IEnumerable<TKey>> GetAllKeysAsync()
        {
            ObjectKeyCollection collection = await Store.QueryAsync(Id, null).ConfigureAwait(false);
            if (this._keyEncoder.IsStringEncoder)
            {
                List<TKey> keys = new List<TKey>(collection.Count);
                foreach (var objKey in collection)
                {
                    string keystring = _keyEncoder.GetKeystring(objKey, Store);
                    if (keystring != null)
                    {
                        keys.Add((TKey)(object)keystring);
                    }
                }
                return keys;
            }
            else
            {
                // Decoding is deferred: the Select runs again each time the returned sequence is
                // enumerated.
                return collection.Select((objKey) => this._keyEncoder.FromBytes(objKey.ManagedKeyBytes));
            }
        }

        /// <summary>
        /// An iterator, so nothing runs until enumeration. The key query then happens once, and
        /// each key is read one at a time with a blocking read using default options.
        /// </summary>
        internal IEnumerable<TValue> GetAllObjects()
        {
            ObjectKeyCollection collection = Store.Query(Id, null);
            foreach (var key in collection)
            {
                // The ObjectKey from the query is used directly, so no re-encoding is needed; the
                // typed key argument is left at its default.
                CacheResponse<TKey, TValue> response = ReadInternal(key, default, ReadFlags.None, LockToken.Empty, AccessOperation.Read, default, default);
                // Keys removed between the query and the read are skipped instead of being yielded
                // as empty values.
                if (response.Result != ServerResult.NotFound)
                {
                    yield return response.Value;
                }
            }
        }

        /// <summary>
        /// Queries all objects in the cache.
        /// </summary>
        /// <returns>Returns an <see cref="IQueryable{T}"/>. Use the query APIs to run LINQ queries to the cache to return matching objects.</returns>
        public IQueryable<TValue> QueryObjects()
        {
            return new QueryProvider<TKey, TValue, TValue>(this);
        }

        /// <summary>
        /// Reads keys of all locally held objects in this cache. Does not communicate with data grid. 
        /// </summary>
        /// <returns>Enumerable of keys of objects whose primary copy is on the server connected to, 
        /// or the first configured server if connect-on-demand is enabled.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public IEnumerable<TKey> ReadLocalKeys()
        {
            // Runs only when enumeration starts, since this is an iterator. The keys come from the
            // connected server's local holdings for this Id rather than from a grid-wide query.
            IEnumerable<ObjectKey> keys = Store.ReadLocalKeys(this.Id);

            foreach (var objKey in keys)
            {
                TKey key;
                // Handled as in GetAllKeysAsync: string keys that cannot be recovered are skipped,
                // and other keys are decoded from their bytes.
                if (this._keyEncoder.IsStringEncoder)
                {
                    key = (TKey)(object)_keyEncoder.GetKeystring(objKey, Store);
                    if (key == null)
                    {
                        continue;
                    }
                }
                else
                {
                    key = this._keyEncoder.FromBytes(objKey.ManagedKeyBytes);
                }
                yield return key;
            }
        }
        #endregion

        #region Invoke/PostEvent APIs

        /// <summary>
        /// Sends a named event with an application-defined payload to a specified application ID and key. The event activates the
        /// associated method operation in the registered invocation grid.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="eventInfo">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the message up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the event handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns a <see cref="InvokeResponse"/> object that indicates the result of the operation.</returns>
        public Task<InvokeResponse> PostEventAsync(TKey key, string eventInfo, byte[] payload, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            // The grid name is converted to its numeric id before calling the overload that does
            // the work.
            uint igID = invocationGrid.ToInvocationGridId();
            return PostEventAsync(key, eventInfo, payload, igID, invokeTimeout);
        }

        /// <summary>
        /// Sends a named event with an application-defined payload to a specified application ID and key. The event activates the
        /// associated method operation in the registered invocation grid. Uses the default invocation grid from the deployment configuration supplied
        /// to the <see cref="GridConnection.RegisterDeployment{TKey, TValue}(DeploymentConfiguration, RegistrationOptions)"/> call used
        /// to open the cache. Throws exceptions on communication or server error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="eventInfo">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the message up to a maximum of 1 MB.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns a <see cref="InvokeResponse"/> object that indicates the result of the operation.</returns>
        public Task<InvokeResponse> PostEventAsync(TKey key, string eventInfo, byte[] payload, TimeSpan? invokeTimeout = null)
        {
            // Uses the default grid id set at construction, which stays zero when no grid name was
            // configured.
            return PostEventAsync(key, eventInfo, payload, this._ig, invokeTimeout);
        }

        /// <summary>
        /// Sends a named event with an application-defined payload to a specified application ID and key. The event activates the
        /// associated method operation in the registered invocation grid. Throws exceptions on communication or server error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="eventInfo">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the message up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the event handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns a <see cref="InvokeResponse"/> object that indicates the result of the operation.</returns>
        public async Task<InvokeResponse> PostEventAsync(TKey key, string eventInfo, byte[] payload, uint igID, TimeSpan? invokeTimeout = null)
        {
            if (eventInfo == null)
                throw new ArgumentNullException(nameof(eventInfo));

            using var loggerScope = LoggerScope.Get(_logger, nameof(PostEventAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);
            // The event name and payload are packed into one parameter buffer, the same encoding
            // the invoke overloads use.
            byte[] invokeParam = InvokeOperationArgs.EncodeInvokeParam(eventInfo, payload);
            // A null timeout is sent as TimeSpan.Zero, and the event is routed by the encoded key
            // and the grid id.
            InvokeReply reply = await Store.PostEventAsync(objKey, invokeParam, invokeTimeout ?? TimeSpan.Zero, igID).ConfigureAwait(false);

            // The reply is converted with Posted as the result for success, and with no object
            // data because a posted event returns none.
            InvokeResponse response = await InvokeResponse.FromInvokeReplyAsync(Store, reply, null, ServerResult.Posted).ConfigureAwait(false);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.PostEventAsyncTime, "PostEventAsync completed in {Duration} ms", elapsedMilliseconds);
            }

            _logger.LogInformation(LoggingEvents.PostEventAsyncDone, "PostEventAsync to {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload. If the object does not occur in the cache and an event handler for
        /// object load events is registered for this grid, the handler is invoked to load a copy of the object on the server before calling the invocation method.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        public Task<InvokeResponse> SingleObjectInvokeAsync(TKey key, string operationId, byte[] payload, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            uint igID = invocationGrid.ToInvocationGridId();
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, payload);
            // Both operation ordinals are zero here; only SingleObjectServerInvokeAsync passes an
            // op code instead.
            return SingleObjectInvokeInternalAsync(key, invokeParam, igID, invokeTimeout, 0, 0);
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        public Task<InvokeResponse> SingleObjectInvokeAsync(TKey key, string operationId, byte[] payload, uint igID, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, payload);
            // Same encoding as the string-grid overload, with the numeric grid id supplied by the
            // caller.
            return SingleObjectInvokeInternalAsync(key, invokeParam, igID, invokeTimeout, 0, 0);
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload. Uses the default invocation grid from the deployment configuration supplied
        /// to the <see cref="GridConnection.RegisterDeployment{TKey, TValue}(DeploymentConfiguration, RegistrationOptions)"/> call used
        /// to open the cache. This method throws an exception on communication or server errors.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        public Task<InvokeResponse> SingleObjectInvokeAsync(TKey key, string operationId, byte[] payload, TimeSpan? invokeTimeout = null)
        {
            byte[] invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, payload);
            // Routes to the default grid id chosen at construction.
            return SingleObjectInvokeInternalAsync(key, invokeParam, this._ig, invokeTimeout, 0, 0);
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="paramObj">Named operation ID (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="opCode">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Task<InvokeResponse> SingleObjectServerInvokeAsync(TKey key, byte[] paramObj, ServerInvokeOpCode opCode, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            uint igID = invocationGrid.ToInvocationGridId();
            // The caller's paramObj is sent as it is, without the event-name encoding, and the op
            // code becomes the invoke ordinal with a merge ordinal of zero.
            return SingleObjectInvokeInternalAsync(key, paramObj, igID, invokeTimeout, (ulong)opCode, 0);
        }

        /// <summary>
        /// Common path for async single-object invokes. It encodes the key, sends the parameter
        /// buffer to the given grid id with the two ordinals, and builds an InvokeResponse from the
        /// reply and the returned object data, with InvokeCompleted as the success result.
        /// </summary>
        async Task<InvokeResponse> SingleObjectInvokeInternalAsync(TKey key, byte[] paramObj, uint igID, TimeSpan? invokeTimeout, ulong invokeOp, ulong mergeOp)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(SingleObjectInvokeAsync), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);
            (InvokeReply reply, byte[] objData) = await Store.SingleObjectInvokeAsync(objKey, paramObj, invokeTimeout ?? TimeSpan.Zero, igID, invokeOp, mergeOp).ConfigureAwait(false);
            // objData, the object's state as returned by the server, goes into the response
            // without passing through this cache's deserializer or local caches.
            InvokeResponse response = await InvokeResponse.FromInvokeReplyAsync(Store, reply, objData, ServerResult.InvokeCompleted).ConfigureAwait(false);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.SingleInvokeTime, "SingleObjectInvokeAsync completed in {Duration} ms", elapsedMilliseconds);
            }

            _logger.LogInformation(LoggingEvents.SingleInvokeDone, "SingleObjectInvokeAsync to {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload. Throws an exception if there is an error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        public InvokeResponse SingleObjectInvoke(TKey key, string operationId, byte[] payload, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            uint igID = invocationGrid.ToInvocationGridId();
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, payload);
            // Blocking counterpart of the string-grid async overload, with zero ordinals.
            return SingleObjectInvokeInternal(key, invokeParam, igID, invokeTimeout,  0, 0);
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload. Throws an exception if there is an error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        public InvokeResponse SingleObjectInvoke(TKey key, string operationId, byte[] payload, uint igID, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, payload);
            // Blocking counterpart with a numeric grid id and zero ordinals.
            return SingleObjectInvokeInternal(key, invokeParam, igID, invokeTimeout, 0, 0);
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload. Throws an exception if there is an error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        public InvokeResponse SingleObjectInvoke(TKey key, string operationId, byte[] payload, TimeSpan? invokeTimeout = null)
        {
            byte[] invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, payload);
            // Blocking counterpart using the default grid id set at construction.
            return SingleObjectInvokeInternal(key, invokeParam, this._ig, invokeTimeout, 0, 0);
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload. Throws an exception if there is an error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="paramObj">Named operation ID (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="opCode">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public InvokeResponse SingleObjectServerInvoke(TKey key, byte[] paramObj, ServerInvokeOpCode opCode, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            uint igID = invocationGrid.ToInvocationGridId();
            // paramObj is sent unencoded, and the op code becomes the invoke ordinal.
            return SingleObjectInvokeInternal(key, paramObj, igID, invokeTimeout, (ulong)opCode, 0);
        }

        /// <summary>
        /// Invokes a named event with an application-defined payload and an object key, and returns the object's state from the server
        /// with any modifications the event handler made to it on the server. A method in the object's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload. Throws an exception if there is an error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="paramObj">Named operation ID (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="opCode">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>The event handler can modify the object contents by updating an object property or by using the group invocation API to
        /// update state for the object. It can also make changes to multiple objects using those APIs. Any changes to state in the object
        /// are available in the object's value after the server modifies them.</remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public InvokeResponse SingleObjectServerInvoke(TKey key, byte[] paramObj, ServerInvokeOpCode opCode, uint igID, TimeSpan? invokeTimeout = null)
        {
            return SingleObjectInvokeInternal(key, paramObj, igID, invokeTimeout, (ulong)opCode, 0);
        }

        /// <summary>
        /// Blocking counterpart of SingleObjectInvokeInternalAsync: same key encoding, timeout
        /// default and response building, but the calling thread waits for the server.
        /// </summary>
        InvokeResponse SingleObjectInvokeInternal(TKey key, byte[] paramObj, uint igID, TimeSpan? invokeTimeout, ulong invokeOp, ulong mergeOp)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(SingleObjectInvoke), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);
            // Returns a tuple whose reply and objData members are fed to the response builder
            // below.
            (InvokeReply reply, byte[] objData) stateObj = Store.SingleObjectInvoke(objKey, paramObj, invokeTimeout ?? TimeSpan.Zero, igID, invokeOp, mergeOp);
            InvokeResponse response = InvokeResponse.FromInvokeReply(Store, stateObj.reply, stateObj.objData, ServerResult.InvokeCompleted);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.SingleInvokeTime, "SingleObjectInvoke completed in {Duration} ms", elapsedMilliseconds);
            }

            _logger.LogInformation(LoggingEvents.SingleInvokeDone, "SingleObjectInvoke to {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Invokes a named event for a cache with an application-defined payload, and returns the result from the server
        /// that the event handler returns. A method in the cache's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// </summary>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="param">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>Named operations use 'Op-' as a prefix to the operationId used by the client. If you pass 'Foo' here, the server must have
        /// a method with a name matching 'Op-Foo' for this method to succeed.</remarks>
        public Task<InvokeResponse> InvokeAsync(string operationId, byte[] param, TimeSpan? invokeTimeout = null)
        {
            // The raw operation id is encoded into the parameter buffer and also converted to
            // invoke and merge ordinals. SetInvokeHandler uses the same pair as its registration
            // key, and that is how OnEval and OnMerge find the handler.
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            return InvokeInternalAsync(invokeParam, this._ig, invokeTimeout, invokeOp, mergeOp, null);
        }

        /// <summary>
        /// Invokes a named event for a cache with an application-defined payload, and returns the result from the server
        /// that the event handler returns. A method in the cache's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// </summary>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="param">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>Named operations use 'Op-' as a prefix to the operationId used by the client. If you pass 'Foo' here, the server must have
        /// a method with a name matching 'Op-Foo' for this method to succeed.</remarks>
        public Task<InvokeResponse> InvokeAsync(string operationId, byte[] param, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            uint igID = invocationGrid.ToInvocationGridId();
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            // Same as the default-grid overload except that the grid name is converted to its id
            // first.
            return InvokeInternalAsync(invokeParam, igID, invokeTimeout, invokeOp, mergeOp, null);
        }

        /// <summary>
        /// Invokes a named event for a cache with an application-defined payload, and returns the result from the server
        /// that the event handler returns. A method in the cache's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// </summary>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="param">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>Named operations use 'Op-' as a prefix to the operationId used by the client. If you pass 'Foo' here, the server must have
        /// a method with a name matching 'Op-Foo' for this method to succeed.</remarks>
        public Task<InvokeResponse> InvokeAsync(string operationId, byte[] param, uint igID, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            // Numeric grid id variant; the ordinals still come from the operation id.
            return InvokeInternalAsync(invokeParam, igID, invokeTimeout, invokeOp, mergeOp, null);
        }

        internal Task<InvokeResponse> InvokeAsync(string operationId, byte[] param, IStreamable querySpec, TimeSpan? invokeTimeout = null)
        {
            // Internal overload that also forwards a query spec, using the default grid id.
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            return InvokeInternalAsync(invokeParam, this._ig, invokeTimeout, invokeOp, mergeOp, querySpec);
        }

        internal Task<InvokeResponse> InvokeAsync(string operationId, byte[] param, string invocationGrid, IStreamable querySpec, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            uint igID = invocationGrid.ToInvocationGridId();
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            // Internal overload with both a named grid and a query spec.
            return InvokeInternalAsync(invokeParam, igID, invokeTimeout, invokeOp, mergeOp, querySpec);
        }

        /// <summary>
        /// Cache-wide invoke addressed by Id rather than a key, so no key is encoded. The optional
        /// query spec is forwarded as given, and a null timeout becomes TimeSpan.Zero.
        /// </summary>
        async Task<InvokeResponse> InvokeInternalAsync(byte[] paramObj, uint igID, TimeSpan? invokeTimeout, ulong invokeOp, ulong mergeOp, IStreamable querySpec)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(InvokeAsync), Name);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            (InvokeReply reply, byte[] objData) = await Store.InvokeAsync(Id, paramObj, invokeTimeout ?? TimeSpan.Zero, igID, invokeOp, mergeOp, querySpec).ConfigureAwait(false);
            // The returned data goes into the response as it is, without touching the local
            // caches.
            InvokeResponse response = await InvokeResponse.FromInvokeReplyAsync(Store, reply, objData, ServerResult.InvokeCompleted).ConfigureAwait(false);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.InvokeTime, "InvokeAsync completed in {Duration} ms", elapsedMilliseconds);
            }

            _logger.LogInformation(LoggingEvents.InvokeDone, "InvokeAsync to {CacheName} completed with result: {ServerResult}", Name, response.Result);
            return response;
        }

        /// <summary>
        /// Invokes a named event for a cache with an application-defined payload, and returns the result from the server
        /// that the event handler returns. A method in the cache's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// This variant of the method throws exceptions on communication or server errors.
        /// </summary>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="param">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>Named operations use 'Op-' as a prefix to the operationId used by the client. If you pass 'Foo' here, the server must have
        /// a method with a name matching 'Op-Foo' for this method to succeed.</remarks>
        public InvokeResponse Invoke(string operationId, byte[] param, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            // Blocking counterpart using the default grid id, with ordinals derived from the
            // operation id.
            return InvokeInternal(invokeParam, this._ig, invokeTimeout, invokeOp, mergeOp, null);
        }

        /// <summary>
        /// Invokes a named event for a cache with an application-defined payload, and returns the result from the server
        /// that the event handler returns. A method in the cache's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// This variant of the method throws exceptions on communication or server errors.
        /// </summary>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="param">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>Named operations use 'Op-' as a prefix to the operationId used by the client. If you pass 'Foo' here, the server must have
        /// a method with a name matching 'Op-Foo' for this method to succeed.</remarks>
        public InvokeResponse Invoke(string operationId, byte[] param, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            uint igID = invocationGrid.ToInvocationGridId();
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            // Blocking counterpart with a named grid converted to its id.
            return InvokeInternal(invokeParam, igID, invokeTimeout, invokeOp, mergeOp, null);
        }

        /// <summary>
        /// Invokes a named event for a cache with an application-defined payload, and returns the result from the server
        /// that the event handler returns. A method in the cache's associated invocation grid named
        /// by the 'eventInfo' parameter is called with the passed payload.
        /// This variant of the method throws exceptions on communication or server errors.
        /// </summary>
        /// <param name="operationId">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="param">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        /// <remarks>Named operations use 'Op-' as a prefix to the operationId used by the client. If you pass 'Foo' here, the server must have
        /// a method with a name matching 'Op-Foo' for this method to succeed.</remarks>
        public InvokeResponse Invoke(string operationId, byte[] param, uint igID, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();

            // Blocking counterpart with a numeric grid id.
            return InvokeInternal(invokeParam, igID, invokeTimeout, invokeOp, mergeOp, null);
        }

        internal InvokeResponse Invoke(string operationId, byte[] param, IStreamable querySpec, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            // Internal blocking overload that adds a query spec on the default grid.
            return InvokeInternal(invokeParam, this._ig, invokeTimeout, invokeOp, mergeOp, querySpec);
        }

        internal InvokeResponse Invoke(string operationId, byte[] param, string invocationGrid, IStreamable querySpec, TimeSpan? invokeTimeout = null)
        {
            var invokeParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
            uint igID = invocationGrid.ToInvocationGridId();
            (ulong invokeOp, ulong mergeOp) = operationId.ToOperationOrdinals();
            // Internal blocking overload with a named grid and a query spec.
            return InvokeInternal(invokeParam, igID, invokeTimeout, invokeOp, mergeOp, querySpec);
        }

        /// <summary>
        /// Calls a server function registered for this cache on the server without an application defined operation payload. Uses a default opCode of 1.
        /// </summary>
        /// <param name="paramObj">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public InvokeResponse ServerInvoke(byte[] paramObj, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            uint igID = invocationGrid.ToInvocationGridId();
            // paramObj is sent unencoded with invoke ordinal 1 and merge ordinal 0, matching the
            // default op code stated for this method.
            return InvokeInternal(paramObj, igID, invokeTimeout, 1, 0, null);
        }

        /// <summary>
        /// Calls a server function registered for this cache on the server without an application defined operation payload. Uses a default opCode of 1.
        /// </summary>
        /// <param name="paramObj">Application-defined payload for the call, up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the invocation handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns an <see cref="InvokeResponse"/> object that contains the results of the server invocation. This method throws
        /// exceptions when the server invokes a method that throws an exception, when there is no invocation method registered for the event name,
        /// or there is a communication or function argument error.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public InvokeResponse ServerInvoke(byte[] paramObj, uint igID, TimeSpan? invokeTimeout = null)
        {
            // Numeric grid variant with the same fixed ordinals.
            return InvokeInternal(paramObj, igID, invokeTimeout, 1, 0, null);
        }

        /// <summary>
        /// Blocking counterpart of InvokeInternalAsync, with the same addressing by Id, timeout
        /// default and response building.
        /// </summary>
        InvokeResponse InvokeInternal(byte[] paramObj, uint igID, TimeSpan? invokeTimeout, ulong invokeOp, ulong mergeOp, IStreamable querySpec)
        {
            using var loggerScope = LoggerScope.Get(_logger, nameof(Invoke), Name);
            using var _ = _logger.BeginScope(loggerScope);

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            (InvokeReply reply, byte[] objData) = Store.Invoke(Id, paramObj, invokeTimeout ?? TimeSpan.Zero, igID, invokeOp, mergeOp, querySpec);
            InvokeResponse response = InvokeResponse.FromInvokeReply(Store, reply, objData, ServerResult.InvokeCompleted);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.InvokeTime, "Invoke completed in {Duration} ms", elapsedMilliseconds);
            }

            _logger.LogInformation(LoggingEvents.InvokeDone, "Invoke to {CacheName} completed with result: {ServerResult}", Name, response.Result);
            return response;
        }
        #endregion

        // Handler invoked when an object expires in the data grid.
        internal Func<TKey, ExpirationType, Task<ObjectDisposition>> ExpirationCallback { get; set; }

        /// <summary>
        /// Handles a server expiration event. It rebuilds the typed key, maps the event type to the
        /// public expiration reason, awaits ExpirationCallback, and maps the callback's answer to
        /// the disposition sent back, so the callback decides whether the object is kept or
        /// removed.
        /// </summary>
        internal override async Task<AsyncEventDiposition> OnExpiredAsync(ObjectKey objKey, EventType eventType)
        {
            TKey key;
            // String-encoded keys are recovered through the encoder with Store's help; other
            // encoders decode the object key's ManagedKeyBytes directly.
            if (this._keyEncoder.IsStringEncoder)
            {
                // The cast through object is needed because TKey is generic; it applies only when
                // the encoder is a string encoder, that is when TKey is string.
                key = (TKey)(object)_keyEncoder.GetKeystring(objKey, Store);
            }
            else
            {
                key = _keyEncoder.FromBytes(objKey.ManagedKeyBytes);
            }

            ExpirationType reason;
            switch (eventType)
            {
                case EventType.Timeout:
                    reason = ExpirationType.Timeout;
                    break;
                case EventType.LowMemory:
                    reason = ExpirationType.LowMemory;
                    break;
                case EventType.Dependency:
                    reason = ExpirationType.Dependency;
                    break;
                default:
                    // Only the timeout, low-memory and dependency events are expected here; any
                    // other event type is refused.
                    throw new NotSupportedException("Unexpected event type routed to expiration handler.");
            }

            _logger.LogDebug(LoggingEvents.ExpirationHandler, "Invoking expiration hander for {CacheName}[{Key}]", Name, key);
            // ExpirationCallback is called with no null check and awaited without a timeout, so it
            // has to be set before such events arrive.
            ObjectDisposition disposition = await ExpirationCallback(key, reason).ConfigureAwait(false);
            switch (disposition)
            {
                case ObjectDisposition.Save:
                    return AsyncEventDiposition.Save;
                case ObjectDisposition.Remove:
                    return AsyncEventDiposition.Remove;
                default:
                    // Only Save and Remove have a mapping; any other disposition is refused.
                    throw new NotSupportedException("Unexpected disposition returned from expiration handler.");
            }
        }

        // Invoke handlers called from grid to load an object on the server side. Typically used for read-through.
        internal Func<TKey, Task<ValueFactoryResult<TValue>>> LoadObjectCallback { get; set; }

        /// <summary>
        /// Serves a server-side load request. It recovers the key, asks LoadObjectCallback for a
        /// value, and stores it with a blocking AddOrUpdate, or removes the key when no value is
        /// produced. A failing callback also triggers a remove before the exception is rethrown, so
        /// the key is cleared in either failure case.
        /// </summary>
        internal override async Task OnLoadObjectAsync(ObjectKey objKey)
        {
            TKey key;
            if (this._keyEncoder.IsStringEncoder)
            {
                key = (TKey)(object)_keyEncoder.GetKeystring(objKey, Store);
            }
            else
            {
                key = _keyEncoder.FromBytes(objKey.ManagedKeyBytes);
            }

            ValueFactoryResult< TValue> result;
            try
            {
                _logger.LogDebug(LoggingEvents.LoadObjectHandler, "Invoking LoadObject hander for {CacheName}[{Key}]", Name, key);
                result = await LoadObjectCallback(key).ConfigureAwait(false);
            }
            catch
            {
                // Remove is the blocking form; it clears the key in the grid and in both local
                // caches.
                Remove(key);
                throw;
            }
            // A null result or a null value is treated like the factories' not-found case: the key
            // is removed and nothing is stored.
            if (result == null || result.ValueToAdd == null)
            {
                Remove(key);
            }
            else
            {
                // AddOrUpdate rather than Add, so an existing object is replaced. Policy and tags
                // come from the callback, and a null policy falls back to the cache default.
                CacheResponse<TKey, TValue> putResponse = AddOrUpdate(key, result.ValueToAdd, result.CreatePolicy, result.Tags);
                // Both Added and Updated count as success. Anything else, for example
                // AlreadyLockedError, becomes an EventHandlerException that names the key and the
                // cache.
                if (putResponse.Result != ServerResult.Added && putResponse.Result != ServerResult.Updated)
                {
                    throw new EventHandlerException($"Handler for object load event for key '{key.ToString()}' in cache '{Name}' failed due to unexpected server response '{putResponse.Result.ToString()}' during AddOrUpdate operation");
                }
            }
        }

        // Invoke event handlers called after an object is updated on the data grid
        internal Func<TKey, TValue, Task> StoreObjectCallback { get; set; }

        /// <summary>
        /// Handles a store event by reading the current object with a blocking Read and passing it
        /// to StoreObjectCallback. A key that is already gone is ignored.
        /// </summary>
        internal override async Task OnStoreObjectAsync(ObjectKey objKey)
        {
            TKey key;
            if (this._keyEncoder.IsStringEncoder)
            {
                key = (TKey)(object)_keyEncoder.GetKeystring(objKey, Store);
            }
            else
            {
                key = _keyEncoder.FromBytes(objKey.ManagedKeyBytes);
            }

            // Read consults the local caches first, so within the coherency interval the callback
            // can receive the locally cached instance rather than a fresh copy from the server.
            CacheResponse<TKey, TValue> response = Read(key);
            switch (response.Result)
            {
                case ServerResult.Retrieved:
                    _logger.LogDebug(LoggingEvents.StoreObjectHandler, "Invoking StoreObject hander for {CacheName}[{Key}]", Name, key);
                    await StoreObjectCallback(key, response.Value).ConfigureAwait(false);
                    break;
                case ServerResult.NotFound:
                    break;
                // Any other read result, for example a pending read-through, is reported as a
                // failure of the handler.
                default:
                    throw new EventHandlerException($"Handler for object store event for key '{key.ToString()}' in cache '{Name}' failed due to unexpected server response '{response.Result.ToString()}' during Read operation");
            }
        }

        // Invoke handlers called from grid to erase an object
        internal Func<TKey, Task> EraseObjectCallback { get; set; }

        /// <summary>
        /// Recovers the key and returns the callback's task without awaiting it, so any exception
        /// surfaces through that task. Unlike the posted-event and invoke handlers, it does not log
        /// such failures.
        /// </summary>
        internal override Task OnEraseObjectAsync(ObjectKey objKey)
        {
            TKey key;
            if (this._keyEncoder.IsStringEncoder)
            {
                key = (TKey)(object)_keyEncoder.GetKeystring(objKey, Store);
            }
            else
            {
                key = _keyEncoder.FromBytes(objKey.ManagedKeyBytes);
            }
            _logger.LogDebug(LoggingEvents.EraseObjectHandler, "Invoking EraseObject hander for {CacheName}[{Key}]", Name, key);
            return EraseObjectCallback(key);
        }

        /// <summary>
        /// Called by OnPostedEvent with the decoded key and the event's payload.
        /// </summary>
        internal Func<TKey, EventPayload, Task> PostedEventCallback { get; set; }

        /// <summary>
        /// Routes a posted event to its callback. Any exception is logged with the cache name and
        /// key, then rethrown to the caller.
        /// </summary>
        internal override async Task OnPostedEvent(ObjectKey objKey, EventPayload eventPayload)
        {
            TKey key;
            if (this._keyEncoder.IsStringEncoder)
            {
                key = (TKey)(object)_keyEncoder.GetKeystring(objKey, Store);
            }
            else
            {
                key = _keyEncoder.FromBytes(objKey.ManagedKeyBytes);
            }

            try
            {
                _logger.LogDebug(LoggingEvents.PostedEventHandler, "Invoking PostEvent hander for {CacheName}[{Key}]", Name, key);
                await PostedEventCallback(key, eventPayload).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unhandled exception thrown from handler for event posted to {CacheName}[{Key}]", Name, key);
                throw;
            }
        }

        /// <summary>
        /// Called by OnSingleObjectInvoke; the bytes it returns become the invoke's result.
        /// </summary>
        internal Func<TKey, SingleObjectInvokeArgs, Task<byte[]>> SingleObjectInvokeCallback { get; set; }

        /// <summary>
        /// Routes a single-object invoke to its callback and returns the callback's bytes.
        /// Exceptions are logged with the cache name and key, then rethrown.
        /// </summary>
        internal override async Task<byte[]> OnSingleObjectInvoke(ObjectKey objKey, SingleObjectInvokeArgs invokeArgs)
        {
            TKey key;
            if (this._keyEncoder.IsStringEncoder)
            {
                key = (TKey)(object)_keyEncoder.GetKeystring(objKey, Store);
            }
            else
            {
                key = _keyEncoder.FromBytes(objKey.ManagedKeyBytes);
            }

            try
            {
                _logger.LogDebug(LoggingEvents.SingleObjectInvokeHandler, "Invoking SingleObjectInvoke hander for {CacheName}[{Key}]", Name, key);
                return await SingleObjectInvokeCallback(key, invokeArgs).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unhandled exception thrown from handler for SingleObjectInvoke to {CacheName}[{Key}]", Name, key);
                throw;
            }
        }

        /// <summary>
        /// Registers a handler for an operation id, or unregisters it when the handler is null. The
        /// table key is the pair of ordinals derived from the id, the same pair the Invoke calls
        /// send, so registering the same id again replaces the earlier handler.
        /// </summary>
        internal void SetInvokeHandler(string operationId, InvokeHandler<TKey, TValue> invokeHandler)
        {
            if (operationId == null)
                throw new ArgumentNullException(nameof(operationId));

            var opOrdinals = operationId.ToOperationOrdinals();

            // The table is locked because OnEval and OnMerge read it from event threads while
            // registrations may be changing it.
            lock (InvokeRegistrations)
            {
                if (invokeHandler == null)
                {
                    InvokeRegistrations.Remove(opOrdinals);
                }
                else
                {
                    InvokeRegistrations[opOrdinals] = invokeHandler;
                }
            }
        }

        /// <summary>
        /// Finds the handler for the event's invoke and merge ordinals and starts its evaluation
        /// phase. A missing registration throws KeyNotFoundException.
        /// </summary>
        internal override void OnEval(InvokeEventContext invokeEventContext, InvokeOperationArgs invokeArgs)
        {
            InvokeHandler<TKey, TValue> invokeHandler;
            lock (InvokeRegistrations)
            {
                InvokeRegistrations.TryGetValue((invokeEventContext.InvokeOp, invokeEventContext.MergeOp), out invokeHandler);
                if (invokeHandler == null)
                {
                    throw new KeyNotFoundException();
                }
            }
            // Started after the lock is released, so a long evaluation does not block other
            // lookups or registrations.
            invokeHandler.StartEvals(invokeEventContext, invokeArgs, this, _logger);
        }

        /// <summary>
        /// Same lookup as OnEval, but it starts the merge phase; a missing registration again
        /// throws KeyNotFoundException.
        /// </summary>
        internal override void OnMerge(InvokeEventContext invokeEventContext)
        {
            InvokeHandler<TKey, TValue> invokeHandler;
            lock (InvokeRegistrations)
            {
                InvokeRegistrations.TryGetValue((invokeEventContext.InvokeOp, invokeEventContext.MergeOp), out invokeHandler);
                if (invokeHandler == null)
                {
                    throw new KeyNotFoundException();
                }
            }
            invokeHandler.StartMerge(invokeEventContext, this, _logger);
        }

        #region Synchronous calls
        /// <summary>
        /// Records which local cache supplied a hit. The order of checks means ClientCache wins
        /// whenever both caches hold the key.
        /// </summary>
        private enum InProcHitType
        {
            None,
            ClientCache,
            NetworkCache
        };

        /// <summary>
        /// Carries a local lookup from CheckInProcCaches to CreateCacheResponse. Object is set for
        /// client hits and for network hits inside the coherency interval; Bytes is set only for
        /// network hits.
        /// </summary>
        struct InProcResult
        {
            public VersionToken Version;
            public TValue Object;
            public byte[] Bytes;
            /// <summary>
            /// True only when the caller can be answered with no server contact at all.
            /// </summary>
            public bool InCoherencyInterval;
            public InProcHitType HitType;
        }

        /// <summary>
        /// Blocking key overload; it encodes the key once and forwards it along with the original
        /// key.
        /// </summary>
        private CacheResponse<TKey, TValue> ReadInternal(TKey key, ReadOptions options, ReadFlags flags,
                                                            LockToken lockToken, AccessOperation traceOp, CancellationToken ct)
        {
            KeyEncodingResult keyBytes = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyBytes, Id);

            return ReadInternal(objKey, options, flags, lockToken, traceOp, key, ct);
        }

        /// <summary>
        /// Blocking counterpart of ReadInternalAsync, with the same flag widening, local shortcuts
        /// and response mapping. The only difference is that the server read blocks.
        /// </summary>
        internal CacheResponse<TKey, TValue> ReadInternal(ObjectKey objectKey, ReadOptions options, ReadFlags flags,
                                            LockToken lockToken, AccessOperation traceOp, TKey key, CancellationToken ct)
        {
            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            // Lock intent is captured before any flags are added, just as in the async version.
            bool lockObj = (flags & ReadFlags.ReadAndLock) != 0;
            // The remote-store flags are added in the same way as in the async version, and only
            // to this local copy of flags.
            if (_useGeoServerPullReadThrough)
            {
                flags |= ReadFlags.RemStoreReadThrough;
                if (options.GeoServerReadMode == GeoServerReadMode.Remote)
                {
                    flags |= ReadFlags.ReadFromRemoteOnly;
                }
            }

            InProcResult inProc = CheckInProcCaches(ref objectKey, options, lockObj);

            if (inProc.InCoherencyInterval)
            {
                // Cache hit within coherency interval. Return without having to contact AldaTor service.
                Log.AccessObjectStop(ErrorCode.Success);
                _logger.LogDebug(LoggingEvents.CacheHitInCoherencyInterval, "Within coherency interval, using locally cached instance.");

                return new CacheResponse<TKey, TValue>(ServerResult.Retrieved, "read", key, inProc.Object, InProcCacheResult.UncheckedHit, inProc.Version, LockToken.Empty, ReadResultFlags.None);
            }
            // If set, see if we are caching by version. If so, and we get a hit here and
            // the version is set and matches the caller's version, return without hitting
            // the service. Conversely, there is no point in applying this optimization to 
            // an object that the caller explicitly wants to lock.
            else if (!options.FastReadVersion.IsEmpty && !lockObj && inProc.HitType != InProcHitType.None && inProc.Version == options.FastReadVersion)
            {
                Log.AccessObjectStop(ErrorCode.Success);
                _logger.LogDebug(LoggingEvents.FastReadHit, "'Fast read' cache hit, using locally cached instance.");

                return new CacheResponse<TKey, TValue>(ServerResult.Retrieved, "read", key, inProc.Object, InProcCacheResult.UncheckedHit, inProc.Version, LockToken.Empty, ReadResultFlags.None);
            }

            // Blocks the calling thread until the server replies. The cached version, which is
            // Empty on a local miss, is sent so a matching reply can be served locally.
            ReadResponse readResponse = Store.Read(objectKey, lockToken, inProc.Version, flags, null, null, ct);
            var response = CreateCacheResponse(readResponse, key, ref objectKey, ref inProc, lockToken, ref options);

            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.RetrievalTime, "Retrieval completed in {Duration} ms", elapsedMilliseconds);
            }

            return response;
        }

        /// <summary>
        /// Synchronously reads an object from the cache, or returns an empty object if it isn't found on the server.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="options">Optional set of parameters.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns the result of the operation.</returns>
        public CacheResponse<TKey, TValue> Read(TKey key,
                                                ReadOptions options = default,
                                                CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(Read), Name, key)))
            {
                CacheResponse<TKey, TValue> response;
                // In the service-event mode, plain reads go through ReadOrAdd with no factory, so
                // the read carries RemoteReadThrough.
                if (_useServiceEventForReadThrough)
                {
                    // The null fills the factory parameter of the overload that takes the factory
                    // first.
                    response = ReadOrAdd(null, key, options, cancellationToken);
                }
                else
                {
                    response = ReadInternal(key, options, ReadFlags.None, LockToken.Empty, AccessOperation.Read, cancellationToken);
                }
                _logger.LogInformation(LoggingEvents.ReadComplete, "Read of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }
       
        /// <summary>
        /// Synchronously reads the object with the specified key, but if it doesn't exist, invokes the specified
        /// callback to create the object and atomically adds it to the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">>Callback invoked to provide the object if it needs to be added.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and
        /// ReadOrAdd should treat this case as a "not found" error.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, value, and version after the server call completes.</returns>
        public CacheResponse<TKey, TValue> ReadOrAdd(Func<TKey, ValueFactoryResult<TValue>> valueFactory, 
                                                        TKey key, 
                                                        ReadOptions options = default,
                                                        CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(ReadOrAdd), Name, key)))
            {
                // A null factory is accepted only in the service-event read-through mode, as on
                // the async path.
                if (valueFactory == null && !_useServiceEventForReadThrough)
                {
                    throw new ArgumentNullException(nameof(valueFactory));
                }

                var readFlags = ReadFlags.ForceReadThrough;
                if (valueFactory == null && _useServiceEventForReadThrough)
                {
                    readFlags |= ReadFlags.RemoteReadThrough;
                }

                CacheResponse<TKey, TValue> response;
                // Mirrors ReadOrAddAsync step for step, but blocks: the factory runs on this
                // thread, and waits use Thread.Sleep and Task.Wait.
                while (true)
                {
                    response = ReadInternal(key, options, readFlags, LockToken.Empty, AccessOperation.ReadOrAdd, cancellationToken);
                    switch (response.Result)
                    {
                        case ServerResult.Retrieved:
                            // We got an object, so return the response.
                            _logger.LogInformation(LoggingEvents.ReadOrAddComplete, "ReadOrAdd of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                            return response;
                        case ServerResult.NotFound:
                            _logger.LogTrace(LoggingEvents.ReadOrAddCallingFactory, "Object not found, calling valueFactory to create object");

                            ValueFactoryResult<TValue> factoryResult = null;

                            // Call the user's callback function to create the object that we'll use to populate the
                            // cache in case of a miss.
                            try
                            {
                                // The factory is called directly on this thread, so an exception
                                // it throws goes straight to the catch blocks below.
                                factoryResult = valueFactory(key);
                                if (factoryResult == null || factoryResult.ValueToAdd == null)
                                {
                                    throw new ObjectNotFoundException();
                                }
                            }
                            catch (ObjectNotFoundException)
                            {
                                // Exception indicates that the callback determined that the object doesn't exist, so
                                // return NotFound to the caller and ensure that the object is removed from the cache
                                // if it exists in the cache.
                                _logger.LogDebug(LoggingEvents.ReadOrAddFactoryNoValue, "valueFactory did not return a value to add.");

                                // The remove's result is discarded, and NotFound is returned
                                // whatever the grid held.
                                Remove(key, cancellationToken);
                                _logger.LogInformation(LoggingEvents.ReadOrAddComplete, "ReadOrAdd of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, ServerResult.NotFound);
                                return new CacheResponse<TKey, TValue>(ServerResult.NotFound, key, InProcCacheResult.Removed, "read or add");
                            }
                            catch
                            {
                                // Application callback generated an exception so propagate it.
                                _logger.LogWarning(LoggingEvents.ReadOrAddFactoryThrew, "Unhandled exception thrown from supplied valueFactory callback.");
                                Remove(key, cancellationToken);
                                throw;
                            }

                            // The object doesn't exist, so try to add it.
                            CacheResponse<TKey, TValue> addResponse = Add(key, factoryResult.ValueToAdd, factoryResult.CreatePolicy, factoryResult.Tags, cancellationToken);

                            // Same rule as the async path: an add that lost to another client's
                            // add loops back to read.
                            switch (addResponse.Result)
                            {
                                case ServerResult.Added:
                                    // We added the object, so return success to the caller.
                                    _logger.LogInformation(LoggingEvents.ReadOrAddComplete, "ReadOrAdd of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, ServerResult.Added);
                                    return new CacheResponse<TKey, TValue>(ServerResult.Added, "read or add", key, factoryResult.ValueToAdd, addResponse.InProcCacheResult, addResponse.Version, addResponse.LockToken, ReadResultFlags.None);
                                case ServerResult.AlreadyExistsError:
                                    // Object was added by another client, so retry the Read call.
                                    continue;
                                default:
                                    throw new InvalidOperationException($"Unexpected response {addResponse.Result} when adding object during ReadOrAdd operation");
                            }
                        case ServerResult.ReadThroughPending:
                            {
                                // Some other caller is already issuing a read-through call to our handler. Since we
                                // don't require exclusive lock on the object, don't try to issue another callback.
                                // Instead, wait until that request completes. If multiple callers arrive, they all
                                // wait for the same completion task to avoid repeating the invocation.
                                Task<object> pollCompletionTask = null;
                                bool issuedRequest = false;

                                // Save completion task in dictionary
                                TaskCompletionSource<object> pollerCompletionSource = null;
                                // One poller per key is chosen under the lock. The dictionary is
                                // shared with the async path, so blocking and async callers on one
                                // instance wait on the same poll.
                                lock (_pendingReadThroughsByKey)
                                {
                                    if (!_pendingReadThroughsByKey.TryGetValue(key, out pollCompletionTask))
                                    {
                                        issuedRequest = true;
                                        pollerCompletionSource = new TaskCompletionSource<object>();
                                        _pendingReadThroughsByKey.Add(key, pollerCompletionSource.Task);
                                    }
                                }

                                if (issuedRequest)
                                {
                                    _logger.LogTrace(LoggingEvents.ReadOrAddStartPolling, "Polling to wait for another client to finish add operation.");

                                    // We're the first waiter for this object, so it's our job to poll the service
                                    // until the other caller finishes the add operation. Any other waiters will wait
                                    // on the completion task we store in _pendingReadThroughsByKey above.
                                    CacheResponse<TKey, TValue> pollResponse = null;
                                    try
                                    {
                                        while (true)
                                        {
                                            // Wait until the object is no longer in the ReadThroughPending state
                                            ReadFlags pollFlags = ReadFlags.IsReadThroughPoll | ReadFlags.ForceReadThrough;
                                            // Full blocking reads, so a final Retrieved result has
                                            // already refreshed the local caches.
                                            pollResponse = ReadInternal(key, options, pollFlags, LockToken.Empty, AccessOperation.ReadThroughPoll, cancellationToken);
                                            if (pollResponse.Result != ServerResult.ReadThroughPending)
                                            {
                                                _logger.LogTrace(LoggingEvents.ReadOrAddDonePolling, "Polling complete.");
                                                break;
                                            }

                                            // Blocks the calling thread for the retry interval
                                            // between polls.
                                            Thread.Sleep(_lockRetryInterval);
                                        }
                                    }
                                    finally
                                    {
                                        // Remove pending request entry
                                        lock (_pendingReadThroughsByKey)
                                        {
                                            // Removed before the completion source is signalled,
                                            // so a waiter that reads again and still sees pending
                                            // installs a fresh task.
                                            if (!_pendingReadThroughsByKey.Remove(key))
                                            {
                                                throw new InvalidOperationException("Completion task for read-through request is missing.");
                                            }
                                        }

                                        // Allow other waiters to proceed and complete the operation as needed.
                                        pollerCompletionSource.SetResult(null);
                                    }

                                    // Return a response to this caller.
                                    if (pollResponse.Result == ServerResult.Retrieved)
                                    {
                                        _logger.LogInformation(LoggingEvents.ReadOrAddComplete, "ReadOrAdd of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, pollResponse.Result);
                                        return pollResponse;
                                    }
                                    else if (pollResponse.Result == ServerResult.NotFound)
                                    {
                                        _logger.LogInformation(LoggingEvents.ReadOrAddComplete, "ReadOrAdd of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, pollResponse.Result);
                                        return pollResponse;
                                    }
                                    else
                                    {
                                        _logger.LogWarning(LoggingEvents.ReadOrAddBadPollingResult, "Received unexpected server result {ServerResult} while polling for read-through completion for {CacheName} - {keyName}.", pollResponse.Result, Name, key);
                                        return pollResponse;
                                    }
                                }
                                else
                                {
                                    _logger.LogTrace(LoggingEvents.ReadOrAddWaitingForPoller, "Waiting for another caller to finish add operation.");
                                    // Blocks until the poller, whether blocking or async,
                                    // completes its task, then loops back to read again.
                                    pollCompletionTask.Wait();
                                }
                                break;
                            }
                        default:
                            throw new InvalidOperationException($"Unexpected server result {response.Result} returned from server during ReadOrAdd.");
                    }
                }
            }
        }
        
        /// <summary>
        /// Synchronously reads the object with the specified key, but if it doesn't exist, invokes the specified
        /// callback to create the object and atomically adds it to the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">>Callback invoked to provide the object if it needs to be added.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and
        /// ReadOrAdd should treat this case as a "not found" error.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, value, and version after the server call completes.</returns>
        public CacheResponse<TKey, TValue> ReadOrAdd(TKey key, 
                                                     Func<TValue> valueFactory,
                                                     ReadOptions options = default,
                                                     CancellationToken cancellationToken = default)
        {
            if (valueFactory == null)
            {
                throw new ArgumentNullException(nameof(valueFactory));
            }

            // Wraps the simple factory as the async adapter does: the key is ignored, and no
            // policy or tags are supplied.
            return ReadOrAdd((k) => new ValueFactoryResult<TValue>(valueFactory(), null, null), key, options, cancellationToken);
        }

        /// <summary>
        /// Blocking counterpart of RemoveInternalAsync, with the same token rule and the same local
        /// cache cleanup.
        /// </summary>
        CacheResponse<TKey, TValue> RemoveInternal(
            TKey key,
            RemoveFlags flags,
            LockToken lockToken,
            VersionToken versionToken,
            string operation,
            AccessOperation traceOp,
            CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            // Either could be empty
            if (!lockToken.IsEmpty && !versionToken.IsEmpty)
            {
                throw new ArgumentException($"Both lock and version tokens were supplied.");
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

            RemoveResponse response = Store.Remove(objKey, versionToken, lockToken, flags, cancellationToken);
            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.RemoveTime, "Removal completed in {Duration} ms", elapsedMilliseconds);
            }

            switch (response.ErrorCode)
            {
                // After Removed or NotFound the key is gone from the grid, so both local copies
                // are dropped and later reads cannot be served from them.
                case ErrorCode.Success:
                    _clientCache.Remove(ref objKey);
                    _netCache.Remove(ref objKey);
                    return new CacheResponse<TKey, TValue>(ServerResult.Removed, operation, key, InProcCacheResult.Removed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectNotFound:
                    _clientCache.Remove(ref objKey);
                    _netCache.Remove(ref objKey);
                    return new CacheResponse<TKey, TValue>(ServerResult.NotFound, operation, key, InProcCacheResult.Removed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectLocked:
                    // Remove operations can fail if the object is already locked because
                    // doing so would bypass its exclusivity.
                    return new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.VersionMismatch:
                    // Remove operation failed due to a concurrency violation.
                    return new CacheResponse<TKey, TValue>(ServerResult.VersionMismatchError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                default:
                    throw AldatorException.GetException(operation, (int)response.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Synchronously removes an object from the cache, even if it is locked.
        /// </summary>
        /// <param name="key">Key of object to remove from the cache.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, and new version after the server call completes.</returns>
        public CacheResponse<TKey, TValue> Remove(TKey key, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(Remove), Name, key)))
            {
                // No tokens and RemoveFlags.None: removes even a locked object, which is why
                // ReadOrAdd and OnLoadObjectAsync use it to clear a key.
                CacheResponse<TKey, TValue> response = RemoveInternal(key, RemoveFlags.None, LockToken.Empty, VersionToken.Empty, "remove", AccessOperation.Remove, cancellationToken);
                _logger.LogInformation(LoggingEvents.RemoveComplete, "Remove {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously removes an object from the cache, if it is exclusively locked by the caller.
        /// </summary>
        /// <param name="key">Key of object to remove from the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, and new version after the server call completes.</returns>
        public CacheResponse<TKey, TValue> RemoveLocked(TKey key, LockToken lockToken, CancellationToken cancellationToken = default)

        {            
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(RemoveLocked), Name, key)))
            {
                // RemoveLocked with the caller's token, mirroring RemoveLockedAsync.
                CacheResponse<TKey, TValue> response = RemoveInternal(key, RemoveFlags.RemoveLocked, lockToken, VersionToken.Empty, "remove locked", AccessOperation.RemoveLocked, cancellationToken);
                _logger.LogInformation(LoggingEvents.RemoveLockedComplete, "RemoveLocked {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously removes the specified object from the cache, if it matches the supplied version.
        /// </summary>
        /// <param name="key">Key of object to remove from the cache.</param>
        /// <param name="version">Version of object to remove.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, and new version after the server call completes.</returns>
        public CacheResponse<TKey, TValue> RemoveOptimistic(TKey key, VersionToken version, CancellationToken cancellationToken = default)
        {            
            if (version.IsEmpty)
            {
                throw new ArgumentException("Version token is empty.", nameof(version));
            }

            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(RemoveOptimistic), Name, key)))
            {
                // The version is checked on the server; a mismatch returns VersionMismatchError
                // and leaves the local copies in place.
                CacheResponse<TKey, TValue> response = RemoveInternal(key, RemoveFlags.RemoveIfSameVersion, LockToken.Empty, version, "remove (optimistic)", AccessOperation.RemoveOptimistic, cancellationToken);
                _logger.LogInformation(LoggingEvents.RemoveOptimisticComplete, "RemoveOptimistic {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Removes the object with the specified key from the client-side cache only.
        /// </summary>
        /// <param name="key">Key of object to remove from the client-side cache.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void RemoveFromClientCache(TKey key)
        {
            // Only the client cache entry is dropped. The network cache and the grid keep theirs,
            // so the next read can still be answered from the network cache's bytes.
            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);
            _clientCache.Remove(ref objKey);
        }

        /// <summary>
        /// Blocking counterpart of PutInternalAsync. The property spec is built synchronously, and
        /// the same response mapping updates the local caches.
        /// </summary>
        CacheResponse<TKey, TValue> PutInternal(TKey key, TValue value, PutFlags putflags, string operation,
                                                               CreatePolicy createPolicy, IEnumerable<string> tags, 
                                                               LockToken lockToken, VersionToken versionToken, 
                                                               AccessOperation traceOp, CancellationToken ct)
        {
            PutResponse putResponse = null;

            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);
            IStreamable propertySpec = PropertySpecCollection.CreatePropertySpec(TagDictionary, value, tags);

            // The using statement below disposes memStream on the way out.
            using (var objStream = MemoryManager.GetStream())
            {
                // The delegate's size figure is kept for the client cache entry, as in the async
                // path.
                int estimatedInProcSize = Serialize(value, objStream);

                createPolicy?.CheckDependencies(this);
                putResponse = Store.Put(objKey, versionToken, lockToken, objStream, keyEncodingResult.EncodedKeyString,
                    propertySpec, putflags, createPolicy, 0, 0, ct);
                // Runs inside the using block, so the stream's bytes are still readable when they
                // are copied into the network cache.
                CacheResponse<TKey, TValue> response = CreateCacheResponse(putResponse, key, value, objStream, ref objKey, operation, estimatedInProcSize);

                if (logging)
                {
                    var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.PutTime, "Put operation completed in {Duration} ms", elapsedMilliseconds);
                }
                return response;
            }
        }

        /// <summary>
        /// Synchronously adds or updates an object in the cache. If the object exists, it is replaced. Otherwise, it is added.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="createPolicy">Optional <see cref="CreatePolicy"/> object that specifies parameters of the stored object. If not specified, the default policy
        /// set in the <see cref="CacheConfiguration"/> object is used.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, new version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> AddOrUpdate(TKey key, TValue value, CreatePolicy createPolicy = null, IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(AddOrUpdate), Name, key)))
            {
                CreatePolicy policy = createPolicy ?? _defaultCreatePolicy;
                // No existence condition, so the result is Added or Updated depending on whether
                // the key existed.
                CacheResponse<TKey, TValue> response = PutInternal(key, value, PutFlags.None, "add or update", policy, tags, LockToken.Empty, VersionToken.Empty, AccessOperation.AddOrUpdate, cancellationToken);
                _logger.LogInformation(LoggingEvents.AddOrUpdateComplete, "AddOrUpdate of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously adds an object to the cache.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="createPolicy">Optional <see cref="CreatePolicy"/> object that specifies parameters of the stored object. If not specified, the default policy
        /// set in the <see cref="CacheConfiguration"/> object is used.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, new version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> Add(TKey key, TValue value, CreatePolicy createPolicy = null, IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(Add), Name, key)))
            {
                CreatePolicy policy = createPolicy ?? _defaultCreatePolicy;
                // ObjMustNotExist makes an existing key come back as AlreadyExistsError, which the
                // blocking ReadOrAdd loop uses to retry its read.
                CacheResponse<TKey, TValue> response = PutInternal(key, value, PutFlags.ObjMustNotExist, "add", policy, tags, LockToken.Empty, VersionToken.Empty, AccessOperation.Add, cancellationToken);
                _logger.LogInformation(LoggingEvents.AddComplete, "Add of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously adds an object to the cache and locks it in one atomic operation.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="createPolicy">Optional <see cref="CreatePolicy"/> object that specifies parameters of the stored object. If not specified, the default policy
        /// set in the <see cref="CacheConfiguration"/> object is used.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, new version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> AddExclusive(TKey key, TValue value, CreatePolicy createPolicy = null, IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(AddExclusive), Name, key)))
            {
                CreatePolicy policy = createPolicy ?? _defaultCreatePolicy;
                // Add and lock in one request; the lock token arrives in the response.
                CacheResponse<TKey, TValue> response = PutInternal(key, value, PutFlags.ObjMustNotExist | PutFlags.LockOnCreate, "add and lock", policy, tags, LockToken.Empty, VersionToken.Empty, AccessOperation.AddExclusive, cancellationToken);
                _logger.LogInformation(LoggingEvents.AddExclusiveComplete, "AddExclusive of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        // Common code for update calls that apply an optional update policy.
        (PutFlags flags, CreatePolicy policy) ProcessUpdatePolicy(PutFlags flags, UpdatePolicy updatePolicy)
        {
            // With no update policy, the flags pass through unchanged and the put carries no
            // policy. Otherwise a policy is built from the cache defaults, with timeout and
            // timeout type replaced only when the update's timeout is non-negative, and the new
            // cache name always copied.
            CreatePolicy policy = null;
            if (updatePolicy != null)
            {
                var policyBuilder = GetPolicyBuilder();
                // If a non-negative timeout is supplied, use it in place of the original
                // timeout in the server's policy object.
                if (updatePolicy.Timeout >= TimeSpan.Zero)
                {
                    // UpdateTimeout tells the server to apply the new timeout. Zero counts as
                    // non-negative, so a zero timeout is applied too, while a negative value such
                    // as -1 ms leaves the stored timeout unchanged.
                    flags |= PutFlags.UpdateTimeout;
                    policyBuilder.Timeout = updatePolicy.Timeout;
                    policyBuilder.TimeoutType = updatePolicy.TimeoutType;
                }
                // Copied even when null, so the built policy always carries the update's cache
                // name setting.
                policyBuilder.NewCacheName = updatePolicy.NewCacheName;
                policy = policyBuilder.Build();
            }
            return (flags, policy);
        }

        /// <summary>
        /// Synchronously replaces an existing object in the cache. The object must not be locked.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="updatePolicy">Optional <see cref="UpdatePolicy"/> that specifies changes to cache behavior for the object. Can be null to specify no changes to the original policy.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, new version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> Update(TKey key, TValue value, UpdatePolicy updatePolicy = null,
                                                         IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(Update), Name, key)))
            {
                (PutFlags flags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist, updatePolicy);
                // ObjMustExist, plus UpdateTimeout when set above, with no lock and no version
                // token.
                CacheResponse<TKey, TValue> response = PutInternal(key, value, flags, "update", policy, tags, LockToken.Empty, VersionToken.Empty, AccessOperation.Update, cancellationToken);
                _logger.LogInformation(LoggingEvents.UpdateComplete, "Update of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously replaces an existing object in the cache. The object must be exclusively locked for reading or updating,
        /// and will be unlocked on success.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="updatePolicy">Optional <see cref="UpdatePolicy"/> that specifies changes to cache behavior for the object. Can be null to specify no changes to the original policy.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, new version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> UpdateAndReleaseExclusive(TKey key, TValue value, LockToken lockToken, 
                                                                    UpdatePolicy updatePolicy = null, IEnumerable<string> tags = null , CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(UpdateAndReleaseExclusive), Name, key)))
            {
                (PutFlags flags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist | PutFlags.UpdateLockedObj | PutFlags.UnlockOnUpdate, 
                                                                                updatePolicy);

                // Unlocks on a successful update, like the async release variant.
                CacheResponse<TKey, TValue> response = PutInternal(key, value, flags, "update and release lock", policy,
                    tags, lockToken, VersionToken.Empty, AccessOperation.UpdateAndRelease, cancellationToken);
                _logger.LogInformation(LoggingEvents.UpdateAndReleaseComplete, "UpdateAndReleaseExclusive of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously replaces an existing object in the cache. The object must be exclusively locked for reading or updating,
        /// and will be remain locked on success.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="updatePolicy">Optional <see cref="UpdatePolicy"/> that specifies changes to cache behavior for the object. Can be null to specify no changes to the original policy.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, new version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> UpdateAndRetainExclusive(TKey key, TValue value, LockToken lockToken, UpdatePolicy updatePolicy = null, 
                        IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(UpdateAndRetainExclusive), Name, key)))
            {
                (PutFlags flags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist | PutFlags.UpdateLockedObj, updatePolicy);
                // Keeps the lock after a successful update, like the async retain variant.
                CacheResponse<TKey, TValue> response = PutInternal(key, value, flags, "update and retain lock", policy, tags, lockToken, VersionToken.Empty, AccessOperation.UpdateAndRetain, cancellationToken);
                _logger.LogInformation(LoggingEvents.UpdateAndRetainComplete, "UpdateAndRetainExclusive of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously replaces an existing object in the cache with optimistic locking.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="value">Object to store in the cache.</param>
        /// <param name="version">Optimistic lock token.</param>
        /// <param name="updatePolicy">Optional <see cref="UpdatePolicy"/> that specifies changes to cache behavior for the object. Can be null to specify no changes to the original policy.</param>
        /// <param name="tags">Optional set of tags to attach to the object (only for use with AldaTor "tagged caches").</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, new version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> UpdateOptimistic(TKey key, TValue value, VersionToken version, UpdatePolicy updatePolicy = null,
                        IEnumerable<string> tags = null, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(UpdateOptimistic), Name, key)))
            {
                (PutFlags flags, CreatePolicy policy) = ProcessUpdatePolicy(PutFlags.ObjMustExist | PutFlags.UpdateIfSameVersion, updatePolicy);
                // The version token goes out with UpdateIfSameVersion; a mismatch becomes
                // VersionMismatchError.
                CacheResponse<TKey, TValue> response = PutInternal(key, value, flags, "update (optimistic)", policy, tags, LockToken.Empty, version, AccessOperation.UpdateOptimistic, cancellationToken);
                _logger.LogInformation(LoggingEvents.UpdateOptimisticComplete, "UpdateOptimistic of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Blocking form of the per-key queue, combining both async halves in one method. It shares
        /// _pendingExclusiveRequestsByKey with the async path, so blocking and async exclusive
        /// requests on one key queue behind each other on the same semaphore.
        /// </summary>
        CacheResponse<TKey, TValue> EnqueueExclusiveRequest(TKey key,
                                                            Func<CacheResponse<TKey, TValue>> lockingOperation,
                                                            CancellationToken ct)
        {
            PendingExclusiveRequestSynchronizer synchronizer;
            // Keep track of each pending locking request on the client per key
            lock (_pendingExclusiveRequestsByKey)
            {
                if (!_pendingExclusiveRequestsByKey.TryGetValue(key, out synchronizer))
                {
                    // No previous pending request for this key. Add new synchronizer and
                    // dictionary entry.
                    synchronizer = new PendingExclusiveRequestSynchronizer()
                    {
                        Mutex = new SemaphoreSlim(1)
                    };
                    _pendingExclusiveRequestsByKey.Add(key, synchronizer);
                }
                // The count is raised before waiting; the finally block below takes it back once
                // this request has run.
                ++synchronizer.PendingExclusiveRequestCount;
            }

            _logger.LogTrace(LoggingEvents.WaitForExclusive, "Waiting for exclusive access among callers of this cache instance.");

            // Wait until we have access to this key
            synchronizer.Mutex.Wait(ct);

            _logger.LogTrace(LoggingEvents.DoneWaitingForExclusive, "Exclusive access obtained for this cache instance. Polling service.");

            try
            {
                // Send request to server until we find out that the object is not in the locked state.
                CacheResponse<TKey, TValue> response;
                while (true)
                {
                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogDebug(LoggingEvents.ExclusivePollingCanceled, "Cancellation requested by caller.");
                        ct.ThrowIfCancellationRequested();
                    }

                    // A blocking call whose result is judged by the same two retryable codes as
                    // the async loop.
                    response = lockingOperation();
                    if (response.Result != ServerResult.AlreadyLockedError && response.Result != ServerResult.ReadThroughPending)
                    {
                        break;
                    }

                    // The sleep is not interrupted by cancellation; the token is checked again at
                    // the top of the next pass.
                    Thread.Sleep(_lockRetryInterval);
                }
                return response;
            }
            finally
            {
                bool removeSynchronizer = false;
                // This was the last ref, remove entry from table
                lock (_pendingExclusiveRequestsByKey)
                {
                    synchronizer.PendingExclusiveRequestCount--;

                    if (synchronizer.PendingExclusiveRequestCount == 0)
                    {
                        // A missing entry at count zero means the count and the dictionary
                        // disagree, which is reported as an exception.
                        if (!_pendingExclusiveRequestsByKey.Remove(key))
                        {
                            throw new InvalidOperationException("Synchronizer for locking request is missing.");
                        }
                        removeSynchronizer = true;
                    }
                }

                // Allow next coroutine to access this key
                synchronizer.Mutex.Release();

                // As in the async form, the last holder disposes the semaphore only after
                // releasing it.
                if (removeSynchronizer)
                {
                    synchronizer.Mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Synchronously reads an object from the cache exclusively, invoking a callback method to read an object from the database only 
        /// when the object is not present in the cache. At most one callback is issued for each key. The cached object is
        /// locked until the callback completes and the object is added to the cache or an error occurs in the callback. Other 
        /// clients concurrently trying to read the object will receive a result of <see cref="ServerResult.ReadThroughPending"/> until that point.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">Callback invoked to provide the object if it needs to be added.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and this
        /// method should return the result of the read operation, which will be ObjectNotFound.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns></returns>
        public CacheResponse<TKey, TValue> ReadExclusiveOrAdd(Func<TKey, ValueFactoryResult<TValue>> valueFactory, 
                                                     TKey key, 
                                                     ReadOptions options = default,
                                                     CancellationToken cancellationToken = default)
        {
            if (valueFactory == null && !_useServiceEventForReadThrough)
            {
                throw new ArgumentNullException(nameof(valueFactory));
            }

            // Same flags as the async form: a locking read with forced read-through, plus server
            // read-through when no factory is given.
            var readFlags = ReadFlags.ReadAndLock | ReadFlags.ForceReadThrough;
            if (valueFactory == null && _useServiceEventForReadThrough)
            {
                readFlags |= ReadFlags.RemoteReadThrough;
            }

            using var loggerScope = LoggerScope.Get(_logger, nameof(ReadExclusiveOrAdd), Name, key);
            using var _ = _logger.BeginScope(loggerScope);

            // The whole read-and-maybe-add runs inside the per-key queue and is repeated while it
            // yields AlreadyLockedError or ReadThroughPending.
            CacheResponse<TKey, TValue> response = EnqueueExclusiveRequest(key, () =>
            {
                CacheResponse<TKey, TValue> response = ReadInternal(key, options, readFlags, LockToken.Empty, AccessOperation.ReadOrAddExclusive, cancellationToken);
                if (response.Result == ServerResult.NotFound)
                {
                    // We didn't get an object, so call the supplied factory function to create
                    // it and add to the cache.
                    _logger.LogTrace(LoggingEvents.ReadExOrAddCallingFactory, "Object not found, calling valueFactory to create object");

                    ValueFactoryResult<TValue> factoryResult = null;

                    // Call the user's callback function to create the object that we'll use to populate the
                    // cache in case of a miss.
                    try
                    {
                        // Runs on this thread while the read's lock is held, so other clients wait
                        // on this key for as long as the factory takes.
                        factoryResult = valueFactory(key);
                        if (factoryResult == null || factoryResult.ValueToAdd == null)
                        {
                            throw new ObjectNotFoundException();
                        }
                    }
                    catch (ObjectNotFoundException)
                    {
                        // Exception indicates that the callback determined that the object doesn't exist, so
                        // return NotFound to the caller and ensure that the object is removed from the cache
                        // if it exists in the cache.
                        _logger.LogDebug(LoggingEvents.ReadExOrAddFactoryNoValue, "valueFactory did not return a value to add.");

                        // This causes the lock to be released
                        Remove(key, cancellationToken);
                        return new CacheResponse<TKey, TValue>(ServerResult.NotFound, key, InProcCacheResult.Removed, "read or add exclusive");
                    }
                    catch
                    {
                        // Application callback generated an exception
                        _logger.LogWarning(LoggingEvents.ReadExOrAddFactoryThrew, "Unhandled exception thrown from supplied valueFactory callback.");
                        // This causes the lock to be released
                        Remove(key, cancellationToken);
                        throw;
                    }

                    // The object doesn't exist, so try to add it.
                    CacheResponse<TKey, TValue> addResponse = Add(key, factoryResult.ValueToAdd, factoryResult.CreatePolicy, factoryResult.Tags, cancellationToken);

                    // We unlock the object after the Add, even if it doesn't succeed, so we need to 
                    // propagate the result code. However, if we get an AlreadyExists error, it means we 
                    // raced with someone else while creating the object, so convert the result to a
                    // pending result to signal the caller to retry.
                    if (addResponse.Result == ServerResult.AlreadyExistsError)
                    {
                        // Reported as pending so the queue repeats the read, which should then
                        // find the other client's object.
                        return new CacheResponse<TKey, TValue>(ServerResult.ReadThroughPending, key, InProcCacheResult.NotUsed, "read or add exclusive");
                    }
                    return new CacheResponse<TKey, TValue>(ServerResult.Added, "read or add exclusive", key, factoryResult.ValueToAdd, addResponse.InProcCacheResult, addResponse.Version, addResponse.LockToken, ReadResultFlags.None);
                }
                return response;
            }, 
            cancellationToken);

            _logger.LogInformation(LoggingEvents.ReadExclusiveOrAddDone, "ReadExclusiveOrAdd of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
            return response;
        }

        /// <summary>
        /// Synchronously reads an object from the cache exclusively, invoking a callback method to read an object from the database only 
        /// when the object is not present in the cache. At most one callback is issued for each key. Other clients concurrently
        /// trying to read the object will receive a result of <see cref="ServerResult.ReadThroughPending"/> until the callback
        /// finishes on the updating client or an error occurs.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="valueFactory">Callback invoked to provide the object if it needs to be added.
        /// The callback returns either the object to add, or null to indicate that no object is to be added and this
        /// method should return the result of the read operation, which will be ObjectNotFound.</param>
        /// <param name="options">Optional settings.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns a Task that returns the result of the operation.</returns>
        public CacheResponse<TKey, TValue> ReadExclusiveOrAdd(TKey key, 
                                                              Func<TValue> valueFactory, 
                                                              ReadOptions options = default,
                                                              CancellationToken cancellationToken = default)
        {
            // Wraps the simple factory, ignoring the key and supplying no policy or tags.
            return ReadExclusiveOrAdd((k) => new ValueFactoryResult<TValue>(valueFactory(), null, null), key, options, cancellationToken);
        }

        /// <summary>
        /// Synchronously reads an object from the cache and locks it.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="options">Read options structure.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, value, version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> ReadExclusive(TKey key,
                                                            ReadOptions options = default,
                                                            CancellationToken cancellationToken = default)
        {            
            if (_useServiceEventForReadThrough)
            {
                throw new InvalidOperationException("Cannot exclusively lock object in a cache that raises service events to handle read-through operations.");
            }
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(ReadExclusive), Name, key)))
            {
                // Queued per key, so a lock held elsewhere is retried every retry interval until
                // granted, the key is missing, or the token is cancelled.
                var response = EnqueueExclusiveRequest(key, () =>
                {
                    return ReadInternal(key, options, ReadFlags.ReadAndLock, LockToken.Empty, AccessOperation.ReadExclusive, cancellationToken);
                },
                    cancellationToken);
                _logger.LogInformation(LoggingEvents.ReadExclusiveDone, "ReadExclusive of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously tries to read an object from the cache and lock it.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="options">Read options structure.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, value, version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> TryReadExclusive(TKey key,
                                                            ReadOptions options = default,
                                                            CancellationToken cancellationToken = default)
        {
            if (_useServiceEventForReadThrough)
            {
                throw new InvalidOperationException("Cannot exclusively lock object in a cache that raises service events to handle read-through operations.");
            }
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(TryReadExclusive), Name, key)))
            {
                // Single attempt without the queue; a lock held elsewhere returns at once as
                // AlreadyLockedError.
                CacheResponse<TKey, TValue> response = ReadInternal(key, options, ReadFlags.ReadAndLock, LockToken.Empty, 
                    AccessOperation.ReadExclusive, cancellationToken);
                _logger.LogInformation(LoggingEvents.TryReadExclusiveDone, "TryReadExclusive of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously reads an object from the cache that is already locked, and optionally extends the lock for the
        /// timeout supplied when the object was initially locked.
        /// </summary>
        /// <param name="key">Key of the object in the cache.</param>
        /// <param name="lockToken">Token for the lock on the object.</param>
        /// <param name="options">Read options structure.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, value, version, and lock state after the server call completes.</returns>
        /// <remarks>The object is unlocked when the original lock holder puts or removes the object from
        /// the cache, or it can be unlocked using releaseExclusiveLock.
        /// In the first case, when the object is replaced or removed, the method <see cref="UpdateAndReleaseExclusive(TKey, TValue, LockToken, UpdatePolicy, IEnumerable{string}, CancellationToken)"/>
        /// is used to force the object to release its lock.
        /// The 'options.fastReadVersion' parameter is ignored when locking an object.</remarks>
        public CacheResponse<TKey, TValue> ReadLocked(TKey key, LockToken lockToken,
                                                        ReadOptions options = default,
                                                        CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(ReadLocked), Name, key)))
            {
                // With the caller's token, a lock held by someone else maps to AlreadyLockedError.
                CacheResponse<TKey, TValue> response = ReadInternal(key, options, ReadFlags.ReadAndLock, lockToken, AccessOperation.ReadLocked, cancellationToken);
                _logger.LogInformation(LoggingEvents.ReadLockedDone, "ReadLocked of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Blocking counterpart of AcquireLockInternalAsync. It times the call for debug logging
        /// instead of opening a trace span, and likewise leaves the local caches untouched.
        /// </summary>
        CacheResponse<TKey, TValue> AcquireLockInternal(TKey key, LockToken lockToken, string operation,
                                                                   AccessOperation traceOp, CancellationToken cancellationToken)
        {
            Stopwatch stopwatch = null;
            bool logging = _logger.IsEnabled(LogLevel.Debug);
            if (logging)
            {
                stopwatch = Stopwatch.StartNew();
            }

            KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
            ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

            // A non-empty token asks to extend that lock; an empty one asks for a new lock.
            AcquireLockResponse response = Store.AcquireLock(objKey, lockToken, cancellationToken);
            if (logging)
            {
                var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                _logger.LogDebug(LoggingEvents.AcquireLockTime, "AcquireLock completed in {Duration} ms", elapsedMilliseconds);
            }

            switch (response.ErrorCode)
            {
                case ErrorCode.Success:
                    // Don't touch cached copies.
                    return new CacheResponse<TKey, TValue>(ServerResult.Locked, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, response.LockToken);
                case ErrorCode.ObjectNotFound:
                    // Don't touch cached copies.
                    return new CacheResponse<TKey, TValue>(ServerResult.NotFound, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                case ErrorCode.ObjectLocked:
                    // Don't touch cached copies.
                    return new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, operation, key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                default:
                    throw AldatorException.GetException(operation, (int)response.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Synchronously acquires exclusive locks on the key's associated object.
        /// </summary>
        /// <param name="key">Key of item to exclusively lock.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> GetExclusiveLock(TKey key, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(GetExclusiveLock), Name, key)))
            {
                // Queued per key, so AlreadyLockedError is retried until the lock is obtained or
                // the key is missing.
                CacheResponse<TKey, TValue> response = EnqueueExclusiveRequest(key, () =>
                {
                    return AcquireLockInternal(key, LockToken.Empty, "acquire lock", AccessOperation.AcquireLock, cancellationToken);
                },
                    cancellationToken);
                _logger.LogInformation(LoggingEvents.GetExclusiveDone, "GetExclusiveLock of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously acquires exclusive locks on the key's associated object.
        /// </summary>
        /// <param name="key">Key of item to exclusively lock.</param>
        /// <param name="lockToken">Lock token to renew. If the token is valid, the method extends the lock.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> RefreshExclusiveLock(TKey key, LockToken lockToken, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(RefreshExclusiveLock), Name, key)))
            {
                // A single attempt, not queued.
                CacheResponse<TKey, TValue> response = AcquireLockInternal(key, lockToken, "refresh lock", AccessOperation.RefreshLock, cancellationToken);

                // If the object is already locked, we got a new lock token.
                if (response.Result == ServerResult.AlreadyLockedError)
                {
                    // A lock owned by another client is reported to the token holder as
                    // AlreadyLockedError with an empty token.
                    response = new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, "refresh lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                }
                _logger.LogInformation(LoggingEvents.RefreshLockDone, "RefreshExclusiveLock of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }

        /// <summary>
        /// Synchronously releases an exclusive lock previously acquired on the key's associated object.
        /// </summary>
        /// <param name="key">Key of item to release.</param>
        /// <param name="lockToken">Lock token for item locked by caller.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns an object that contains the key, result, version, and lock state after the server call completes.</returns>
        public CacheResponse<TKey, TValue> ReleaseExclusiveLock(TKey key, LockToken lockToken, CancellationToken cancellationToken = default)
        {
            if (lockToken.IsEmpty)
            {
                throw new ArgumentException("Lock token is empty.", nameof(lockToken));
            }

            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(ReleaseExclusiveLock), Name, key)))
            {
                Stopwatch stopwatch = null;
                bool logging = _logger.IsEnabled(LogLevel.Debug);
                if (logging)
                {
                    stopwatch = Stopwatch.StartNew();
                }

                KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
                ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

                // Only the lock state on the server changes; the local copies stay as they are.
                ReleaseLockResponse response = Store.ReleaseLock(objKey, lockToken, cancellationToken);
                CacheResponse<TKey, TValue> cacheResponse;
                if (logging)
                {
                    var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.ReleaseLockTime, "ReleaseExclusiveLock completed in {Duration} ms", elapsedMilliseconds);
                }

                switch (response.ErrorCode)
                {
                    case ErrorCode.Success:
                        // Don't touch cached copies.
                        cacheResponse = new CacheResponse<TKey, TValue>(ServerResult.Unlocked, "release lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                        break;
                    case ErrorCode.ObjectNotFound:
                        // Don't touch cached copies.
                        cacheResponse = new CacheResponse<TKey, TValue>(ServerResult.NotFound, "release lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                        break;
                    case ErrorCode.ObjectLocked:
                        // Don't touch cached copies.
                        cacheResponse = new CacheResponse<TKey, TValue>(ServerResult.AlreadyLockedError, "release lock", key, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty);
                        break;
                    default:
                        throw AldatorException.GetException("release lock", (int)response.ErrorCode, key.ToString());
                }
                _logger.LogInformation(LoggingEvents.ReleaseLockDone, "ReleaseExclusiveLock of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, cacheResponse.Result);
                return cacheResponse;
            }
        }

        /// <summary>
        /// Synchronously gets a <see cref="ObjectMetadata"/> object for the specified key.
        /// </summary>
        /// <param name="key">Object key.</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Returns the <see cref="ObjectMetadata"/> for the specified object.</returns>
        public CacheResponse<TKey, ObjectMetadata> GetMetadata(TKey key, CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(GetMetadata), Name, key)))
            {
                Stopwatch stopwatch = null;
                bool logging = _logger.IsEnabled(LogLevel.Debug);
                if (logging)
                {
                    stopwatch = Stopwatch.StartNew();
                }
                KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
                ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);

                GetMetadataResponse response = Store.GetMetadata(objKey, cancellationToken);
                CacheResponse<TKey, ObjectMetadata> cacheResponse;
                switch (response.ErrorCode)
                {
                    case ErrorCode.Success:
                        // The metadata keeps the Store reference passed in here, as on the async
                        // path.
                        var metadata = new ObjectMetadata(response.SydavanObjMetadata, response.AdditionalParentKeys, Store);
                        cacheResponse = new CacheResponse<TKey, ObjectMetadata>(ServerResult.Retrieved, "read metadata", key, metadata, InProcCacheResult.NotUsed, VersionToken.Empty, LockToken.Empty, response.ResultFlags);
                        break;
                    case ErrorCode.ObjectNotFound:
                        _clientCache.Remove(ref objKey);
                        cacheResponse = new CacheResponse<TKey, ObjectMetadata>(ServerResult.NotFound, key, InProcCacheResult.Removed, "read metadata");
                        break;
                    default:
                        Log.AccessObjectStop(response.ErrorCode);
                        throw AldatorException.GetException("read metadata", (int)response.ErrorCode, key.ToString());
                }

                if (logging)
                {
                    var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.GetMetaTime, "GetMetadata completed in {Duration} ms", elapsedMilliseconds);
                }
                _logger.LogInformation(LoggingEvents.GetMetaDone, "GetMetadata of {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, cacheResponse.Result);
                return cacheResponse;
            }
        }

        /// <summary>
        /// Performs a synchronous Clear operation on a cache, removing all objects.
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        public void Clear(CancellationToken cancellationToken = default)
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(Clear), Name)))
            {
                Stopwatch stopwatch = null;
                bool logging = _logger.IsEnabled(LogLevel.Debug);
                if (logging)
                {
                    stopwatch = Stopwatch.StartNew();
                }
                // Clears every object under this Id on the server, blocking until the reply
                // arrives.
                var response = Store.Clear(Id, cancellationToken);

                if (logging)
                {
                    var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.ClearTime, "Clear completed in {Duration} ms", elapsedMilliseconds);
                }
                
                if (response.ErrorCode != ErrorCode.Success)
                {
                    // Non-success throws, with an empty key string because no single key is
                    // involved.
                    throw AldatorException.GetException("clear cache", (int)response.ErrorCode, string.Empty);
                }
                else
                {
                    _logger.LogInformation(LoggingEvents.ClearDone, "Clear of {CacheName} completed successfully.", Name);
                }
            }
        }

        /// <summary>
        /// Synchronously retrieves the number of objects in the cache.
        /// </summary>
        /// <returns>Returns the number of objects.</returns>
        public long QueryObjectCount()
        {
            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(QueryObjectCount), Name)))
            {
                Stopwatch stopwatch = null;
                bool logging = _logger.IsEnabled(LogLevel.Debug);
                if (logging)
                {
                    stopwatch = Stopwatch.StartNew();
                }
                // Counted on the server by Id, without transferring any objects.
                long count = Store.Count(Id, null);

                if (logging)
                {
                    var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.QueryCountTime, "QueryObjectCount completed in {Duration} ms", elapsedMilliseconds);
                }
                _logger.LogInformation(LoggingEvents.QueryCountDone, "QueryObjectCount of {CacheName} completed successfully ({count} objects).", Name, count);
                return count;
            }
        }
        #endregion

        #region Invoke/PostedEvent APIs

        /// <summary>
        /// Sends a named event with an application-defined payload to a specified application ID and key. The event activates the
        /// associated method operation in the registered invocation grid.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="eventInfo">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the message up to a maximum of 1 MB.</param>
        /// <param name="invocationGrid">The ID of the deployment the event handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns a <see cref="InvokeResponse"/> object that indicates the result of the operation.</returns>
        public InvokeResponse PostEvent(TKey key, string eventInfo, byte[] payload, string invocationGrid, TimeSpan? invokeTimeout = null)
        {
            uint igID = invocationGrid.ToInvocationGridId();
            // Converts the grid name to its id, then posts through the numeric overload.
            return PostEvent(key, eventInfo, payload, igID, invokeTimeout);
        }

        /// <summary>
        /// Sends a named event with an application-defined payload to a specified application ID and key. The event activates the
        /// associated method operation in the registered invocation grid. Uses the default invocation grid from the deployment configuration supplied
        /// to the <see cref="GridConnection.RegisterDeployment{TKey, TValue}(DeploymentConfiguration, RegistrationOptions)"/> call used
        /// to open the cache. Throws exceptions on communication or server error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="eventInfo">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the message up to a maximum of 1 MB.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns a <see cref="InvokeResponse"/> object that indicates the result of the operation.</returns>
        public InvokeResponse PostEvent(TKey key, string eventInfo, byte[] payload, TimeSpan? invokeTimeout = null)
        {
            // Posts to the default grid id set at construction.
            return PostEvent(key, eventInfo, payload, this._ig, invokeTimeout);
        }

        /// <summary>
        /// Sends a named event with an application-defined payload to a specified application ID and key. The event activates the
        /// associated method operation in the registered invocation grid. Throws exceptions on communication or server error.
        /// </summary>
        /// <param name="key">Cache key to which this event should be routed.</param>
        /// <param name="eventInfo">Name of event (maximum 1 Kbyte of unicode text), which determines which object method to invoke.</param>
        /// <param name="payload">Application-defined payload for the message up to a maximum of 1 MB.</param>
        /// <param name="igID">The ID of the deployment the event handler belongs to.</param>
        /// <param name="invokeTimeout">Specifies how long the client waits for the server invocation to succeed.</param>
        /// <returns>Returns a <see cref="InvokeResponse"/> object that indicates the result of the operation.</returns>
        public InvokeResponse PostEvent(TKey key, string eventInfo, byte[] payload, uint igID, TimeSpan? invokeTimeout = null)
        {
            if (eventInfo == null)
                throw new ArgumentNullException(nameof(eventInfo));

            using (_logger.BeginScope(LoggerScope.Get(_logger, nameof(PostEvent), Name, key)))
            {
                Stopwatch stopwatch = null;
                bool logging = _logger.IsEnabled(LogLevel.Debug);
                if (logging)
                {
                    stopwatch = Stopwatch.StartNew();
                }

                KeyEncodingResult keyEncodingResult = _keyEncoder.Encode(key);
                ObjectKey objKey = _keyEncoder.ToObjectKey(keyEncodingResult, Id);
                // Same encoding as the async post: the event name and payload packed into one
                // parameter buffer.
                byte[] invokeParam = InvokeOperationArgs.EncodeInvokeParam(eventInfo, payload);
                // A null timeout becomes TimeSpan.Zero, and the call blocks until the server
                // replies.
                InvokeReply reply = Store.PostEvent(objKey, invokeParam, invokeTimeout ?? TimeSpan.Zero, igID);

                // Posted is the success result, and no object data is attached because a posted
                // event returns none.
                InvokeResponse response = InvokeResponse.FromInvokeReply(Store, reply, null, ServerResult.Posted);

                if (logging)
                {
                    var elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.PostEventTime, "PostEvent completed in {Duration} ms", elapsedMilliseconds);
                }

                _logger.LogInformation(LoggingEvents.PostEventDone, "PostEvent to {CacheName}[{Key}] completed with result: {ServerResult}", Name, key, response.Result);
                return response;
            }
        }
        #endregion
        #endregion
    }
}
