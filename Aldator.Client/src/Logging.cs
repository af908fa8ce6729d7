/*
 * Supplies scope state for cache-operation log entries and the event IDs used with them. Get
 * returns a shared no-op scope when the logger is NullLogger.Instance. Otherwise it pops a pooled
 * LoggerScope, or creates one, and refills its key/value list with the operation, cache name, a
 * process-wide operation number and an optional key. Disposing the scope pushes it back onto a
 * static stack for the next Get, and that stack is shared by all threads under a lock. Because the
 * scope enumerates key/value pairs, logging providers that read scope state as pairs see these
 * entries.
 */
namespace Aldator.Client
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    /// <summary>
    /// No-op disposable returned when logging is off, so callers can dispose whatever Get returns
    /// without checking its type. The private constructor leaves Instance as the only object.
    /// </summary>
    internal class EmptyLoggerScope : IDisposable
    {
        private EmptyLoggerScope()
        {
        }

        public void Dispose()
        {
        }

        public static readonly EmptyLoggerScope Instance = new EmptyLoggerScope();
    }

    internal class LoggerScope : IDisposable, IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Reused across pooled lifetimes; Get clears it before adding new entries, so it never
        /// carries values from an earlier operation.
        /// </summary>
        private List<KeyValuePair<string, object>> _loggerScopeState;
        /// <summary>
        /// Pool of returned scopes, shared by every thread; each push and pop happens inside lock
        /// on this stack.
        /// </summary>
        private static Stack<LoggerScope> _cache = new Stack<LoggerScope>();
        /// <summary>
        /// Raised with Interlocked.Increment in Get, so the first OpID handed out is 1 and
        /// concurrent calls get distinct numbers.
        /// </summary>
        private static long s_lastOperationId = 0;

        /// <summary>
        /// Dispose pushes only while the stack count is at or below this value, which keeps the
        /// pool bounded; scopes turned away are left to the garbage collector.
        /// </summary>
        private const int MAX_CACHE_SIZE = 256;

        /// <summary>
        /// Returns this scope to the pool without clearing its entries. After disposing, a caller
        /// must not keep enumerating it, because a later Get may refill the same object for another
        /// operation.
        /// </summary>
        public void Dispose()
        {
            lock (_cache)
            {
                if (_cache.Count <= MAX_CACHE_SIZE)
                {
                    _cache.Push(this);
                }
            }
        }
        
        /// <summary>
        /// Private, so instances come only from Get. Capacity 4 matches the most entries Get adds.
        /// </summary>
        private LoggerScope()
        {
            _loggerScopeState = new List<KeyValuePair<string, object>>(4);
        }

        /// <summary>
        /// A call Get(logger, "Read", "orders", 42) on a real logger yields Operation=Read,
        /// CacheName=orders, OpID=n and Key=42, where n is the next counter value. With a null
        /// objKey the Key entry is left out, so the list has three entries.
        /// </summary>
        public static IDisposable Get(ILogger logger, string operation, string cacheName, object objKey = null)
        {
            // Reference check against the NullLogger singleton only; any other logger, even one
            // that discards output, gets a pooled scope.
            if (logger == NullLogger.Instance)
            {
                return EmptyLoggerScope.Instance;
            }

            LoggerScope scope = null;

            // The lock covers only the pop. Once popped, the scope belongs to this caller alone,
            // so filling it needs no lock.
            lock (_cache)
            {
                if (_cache.Count > 0)
                {
                    scope = _cache.Pop();
                }
            }

            if (scope == null)
            {
                scope = new LoggerScope();
            }

            var state = scope._loggerScopeState;
            // A pooled scope still holds the previous operation's entries; without Clear they
            // would accumulate across uses.
            state.Clear();

            state.Add(new KeyValuePair<string, object>("Operation", operation));
            state.Add(new KeyValuePair<string, object>("CacheName", cacheName));

            long opId = Interlocked.Increment(ref s_lastOperationId);
            state.Add(new KeyValuePair<string, object>("OpID", opId));

            // A null key is skipped rather than logged as a null value.
            if (objKey != null)
            {
                state.Add(new KeyValuePair<string, object>("Key", objKey));
            }

            return scope;
        }

        /// <summary>
        /// Enumerates the live list, not a copy, so what a provider sees depends on the scope not
        /// yet being reused.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _loggerScopeState.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _loggerScopeState.GetEnumerator();
        }
    }

    /// <summary>
    /// Event ID constants grouped by the level ranges listed below. Most cache events sit in the
    /// 1000s range, and configuration values from 2_001 sit in the 2000s range. Within the async
    /// group the values are not strictly in declaration order.
    /// </summary>
    internal class LoggingEvents
    {
        // TRACE(0 - 999)
        // DEBUG(1000-1999)
        // INFORMATION(2000-2999)
        // WARNING(3000-3999)
        // ERROR(4000-4999)
        // CRITICAL(5000-5999)
        // NONE(6000-6999)

        public const int CacheHitInCoherencyInterval = 1_001;
        public const int RetrievalTime = 1_002;
        public const int ReadComplete = 1_003;
        public const int ReadOrAddComplete = 1_004;
        public const int ReadOrAddCallingFactory = 1_005;
        public const int ReadOrAddFactoryNoValue = 1_006;
        public const int ReadOrAddFactoryThrew = 1_007;
        public const int ReadOrAddStartPolling = 1_008;
        public const int ReadOrAddDonePolling = 1_009;
        public const int ReadOrAddBadPollingResult = 1_010;
        public const int ReadOrAddWaitingForPoller = 1_011;
        public const int RemoveTime = 1_012;
        public const int RemoveComplete = 1_013;
        public const int RemoveLockedComplete = 1_014;
        public const int RemoveOptimisticComplete = 1_015;
        public const int PutTime = 1_016;
        public const int AddOrUpdateComplete = 1_017;
        public const int AddComplete = 1_018;
        public const int AddExclusiveComplete = 1_019;
        public const int UpdateComplete = 1_020;
        public const int UpdateAndReleaseComplete = 1_021;
        public const int UpdateAndRetainComplete = 1_022;
        public const int UpdateOptimisticComplete = 1_023;
        public const int WaitForExclusive = 1_024;
        public const int DoneWaitingForExclusive = 1_025;
        public const int ExclusivePollingCanceled = 1_026;
        public const int ReadExclusiveDone = 1_027;
        public const int ReadExOrAddCallingFactory = 1_028;
        public const int ReadExOrAddFactoryNoValue = 1_029;
        public const int ReadExOrAddFactoryThrew = 1_030;
        public const int ReadExclusiveOrAddDone = 1_031;
        public const int TryReadExclusiveDone = 1_032;
        public const int ReadLockedDone = 1_033;
        public const int AcquireLockTime = 1_034;
        public const int GetExclusiveDone = 1_035;
        public const int RefreshLockDone = 1_036;
        public const int ReleaseLockTime = 1_037;
        public const int ReleaseLockDone = 1_038;
        public const int GetMetaTime = 1_039;
        public const int GetMetaDone = 1_040;
        public const int ClearTime = 1_041;
        public const int ClearDone = 1_042;
        public const int QueryCountTime = 1_043;
        public const int QueryCountDone = 1_044;
        public const int PostEventTime = 1_045;
        public const int PostEventDone = 1_046;
        public const int SingleInvokeTime = 1_047;
        public const int SingleInvokeDone = 1_048;
        public const int FastReadHit = 1_049;
        public const int InvokeTime = 1_050;
        public const int InvokeDone = 1_051;
        public const int InvokeOnceTime = 1_052;
        public const int InvokeOnceDone = 1_053;

        /// <summary>
        /// Cache setup and configuration values, along with serialization timing and where a key
        /// was found, start at 1_200.
        /// </summary>
        public const int CacheInitialized = 1_200;
        public const int CacheDefaultTimeout = 1_201;
        public const int NetworkCacheCapacity = 1_202;
        public const int ClientCacheCapacity = 1_203;
        public const int CoherencyInterval = 1_204;
        public const int RemoteReadThrough = 1_205;
        public const int CacheConnectionString = 1_206;
        public const int DeserializeTime = 1_207;
        public const int SerializeTime = 1_208;
        public const int KeyInClientCache = 1_209;
        public const int KeyInNetCache = 1_210;
        public const int InprocCacheMiss = 1_211;
        public const int InprocStale = 1_212;
        public const int InProcCurrent = 1_213;
        public const int NetCacheCurrent = 1_214;
        public const int BadRetrieveResponse = 1_215;

        /// <summary>
        /// Async counterparts of the operation events start at 1_250. QueryCountAsync uses 1_296
        /// and 1_297, after the handler IDs that end at 1_295.
        /// </summary>
        public const int ReadAsyncComplete = 1_250;
        public const int ReadExclusiveAsyncDone = 1_251;
        public const int WaitForExclusiveAsync = 1_252;
        public const int DoneWaitingForExclusiveAsync = 1_253;
        public const int ReadOrAddAsyncComplete = 1_254;
        public const int ReadOrAddAsyncCallingFactory = 1_255;
        public const int ReadOrAddAsyncFactoryNoValue = 1_256;
        public const int ReadOrAddAsyncFactoryThrew = 1_257;
        public const int ReadOrAddAsyncStartPolling = 1_258;
        public const int ReadOrAddAsyncDonePolling = 1_259;
        public const int ReadOrAddAsyncBadPollingResult = 1_260;
        public const int ReadOrAddAsyncWaitingForPoller = 1_261;
        public const int ReadExOrAddAsyncCallingFactory = 1_262;
        public const int ReadExOrAddAsyncFactoryNoValue = 1_263;
        public const int ReadExOrAddAsyncFactoryThrew = 1_264;
        public const int ReadExclusiveOrAddAsyncDone = 1_265;
        public const int TryReadExclusiveAsyncDone = 1_266;
        public const int ReadLockedAsyncDone = 1_267;
        public const int PutAsyncTime = 1_268;
        public const int AddOrUpdateAsyncComplete = 1_269;
        public const int AddAsyncComplete = 1_270;
        public const int AddExclusiveAsyncComplete = 1_271;
        public const int UpdateAsyncComplete = 1_272;
        public const int UpdateAndReleaseAsyncComplete = 1_273;
        public const int UpdateAndRetainAsyncComplete = 1_274;
        public const int UpdateOptimisticAsyncComplete = 1_275;
        public const int RemoveAsyncTime = 1_276;
        public const int RemoveAsyncComplete = 1_277;
        public const int RemoveLockedAsyncComplete = 1_278;
        public const int RemoveOptimisticAsyncComplete = 1_279;
        public const int GetExclusiveAsyncDone = 1_280;
        public const int RefreshLockAsyncDone = 1_281;
        public const int ReleaseLockAsyncDone = 1_282;
        public const int GetMetaAsyncTime = 1_283;
        public const int GetMetaAsyncDone = 1_284;
        public const int ReleaseLockAsyncTime = 1_285;
        public const int ClearAsyncDone = 1_286;
        public const int ClearAsyncTime = 1_287;
        public const int QueryCountAsyncDone = 1_296;
        public const int QueryCountAsyncTime = 1_297;
        public const int PostEventAsyncDone = 1_288;
        public const int PostEventAsyncTime = 1_289;

        /// <summary>
        /// Handler events occupy 1_290 to 1_295, between the async IDs.
        /// </summary>
        public const int ExpirationHandler = 1_290;
        public const int LoadObjectHandler = 1_291;
        public const int StoreObjectHandler = 1_292;
        public const int EraseObjectHandler = 1_293;
        public const int PostedEventHandler = 1_294;
        public const int SingleObjectInvokeHandler = 1_295;

        /// <summary>
        /// These settings values use the 2000s range, unlike the 1000s groups around them.
        /// </summary>
        public const int UseSecure = 2_001;
        public const int MaxPoolSize = 2_002;
        public const int MaxRequestRetries = 2_003;
        public const int EventConnectionCount = 2_004;
        public const int OneEventConnection = 2_005;
        public const int BootstrapGateway = 2_006;
        public const int NotReadyTimeout = 2_007;
        public const int IgnoreKeyAppId = 2_008;
        public const int GatewayMode = 2_009;

        /// <summary>
        /// Store re-registration, connection failure and low-memory retry events use 1_301 to
        /// 1_308.
        /// </summary>
        public const int ReregisterRemoteStoreAccessAsync = 1_301;
        public const int ReregisterRemoteStoreAccess = 1_302;
        public const int ConnectionError = 1_303;
        public const int UnexpectedConnectionError = 1_304;
        public const int ConnectionErrorAsync = 1_305;
        public const int UnexpectedConnectionErrorAsync = 1_306;
        public const int LowMemRetry = 1_307;
        public const int LowMemRetriesExhausted = 1_308;

        /// <summary>
        /// Events about hooking into the named service use 1_401 to 1_404.
        /// </summary>
        public const int HookedSydavanServiceExit = 1_401;
        public const int WarnMultipleSydavanServices = 1_402;
        public const int WarnSydavanServiceNotFound = 1_403;
        public const int CantHookIntoSydavanService = 1_404;

        /// <summary>
        /// Keepalive outcomes: completed, failed, and failed with an exception.
        /// </summary>
        public const int KeepaliveCompleted = 1_501;
        public const int KeepaliveFailed = 1_502;
        public const int KeepaliveException = 1_503;
    }
}
