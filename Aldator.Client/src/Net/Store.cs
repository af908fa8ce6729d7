/*
 * Client-side store that turns each grid operation into a request/response lambda and sends it
 * through DoRequest or DoRequestAsync. Those methods pick a gateway by object key, or a random or
 * preferred gateway for key-less work, borrow a pooled connection, retry connectivity failures and
 * replay cached remote store registrations when the server answers NoActiveRemoteStores. Put adds
 * a NotReady retry loop, and invoke-style calls go through InvokeInternal, which throttles
 * concurrency and parks large parameters as temporary grid objects. Higher-level helpers for app
 * names, cache info, merges and remote store access are built from Read, Put, Remove and lock
 * calls, nearly all with matching sync and async twins.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net
{
    using Messaging;

    /// <summary>
    /// Holds settings copied from the GridConnection (retry count, NotReady timeout, gateways,
    /// logger) plus the cached remote store registrations. Sync and async callers share an
    /// instance, and the registration dictionary is only read or written while its semaphore is
    /// held.
    /// </summary>
    internal class Store
    {
        private static readonly System.Buffers.ArrayPool<byte> s_buffMgr = System.Buffers.ArrayPool<byte>.Shared;

        /// <summary>
        /// Equals the GridConnection's connection string, copied once in the constructor.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Source of every setting read in the constructor; its connection string also appears in
        /// the re-registration warning.
        /// </summary>
        internal GridConnection GridConnection { get; }
        /// <summary>
        /// Taken from the GridConnection rather than created here, so state such as Gateway.Failed
        /// set by this store lives on that shared multiplexer object.
        /// </summary>
        private GatewayMultiplexer _gateways;
        public GatewayMultiplexer Gateways
        {
            get { return _gateways; }
        }
        /// <summary>
        /// Last remote store descriptor set for each app id, kept so ReregisterRemoteStoreAccess
        /// can write them all back when a request reports NoActiveRemoteStores; a later call for
        /// the same app id replaces its entry.
        /// </summary>
        private Dictionary<uint /*appId*/, RemoteStoresDescriptor> _remoteStoreRegistrations =
            new Dictionary<uint, RemoteStoresDescriptor>();
        /// <summary>
        /// One-slot SemaphoreSlim used as a mutex that both Wait and WaitAsync paths can share;
        /// unlike lock it can be held across await, but it is not reentrant.
        /// </summary>
        private SemaphoreSlim _remoteStoreRegistrationGuard = new SemaphoreSlim(1, 1);

        // This is only accessed from static constructors, which are thread-safe by definition.
        private static readonly CreatePolicy AppNameObjectPolicy;
        /// <summary>
        /// Policy for the per-app remote store descriptor objects with geo push and pull disabled,
        /// whereas AppNameObjectPolicy keeps the builder defaults.
        /// </summary>
        private static readonly CreatePolicy AppInfoObjectPolicy;

        /// <summary>
        /// Owns event handler registration; built in the constructor with the event connection
        /// count worked out there.
        /// </summary>
        private EventRegistration _eventRegistration;
        /// <summary>
        /// Total tries per request, counting the first one: MaxRequestRetries of 2 gives 3 attempts
        /// before a connectivity exception is rethrown.
        /// </summary>
        private int _maxAttempts;
        /// <summary>
        /// How long Put and PutAsync keep resending after a NotReady answer; a zero value turns
        /// that loop off and the NotReady response is returned at once.
        /// </summary>
        private TimeSpan _notReadyTimeout;

        private ILogger _logger;

        /// <summary>
        /// Caps re-registration rounds per request; with the 50 ms pause between rounds, a store
        /// that keeps answering NoActiveRemoteStores is retried for at least about a second before
        /// that code reaches the caller.
        /// </summary>
        private const int _maxRemStoreReregistrationAttempts = 20;
        /// <summary>
        /// With the 10 ms delay below, a lock held by someone else is retried for roughly one
        /// second, at most 100 locked reads, before ObjectLockedException.
        /// </summary>
        private const int _setRemStoreMaxLockRetries = 100;
        /// <summary>
        /// Also reused as the slower retry delay in Put and PutAsync once a NotReady wait has
        /// lasted one second.
        /// </summary>
        private const int _setRemStoreLockRetryDelayMs = 10; // must be between 5 and 1000 (1 sec)
        /// <summary>
        /// Pause between a re-registration round and the next request attempt.
        /// </summary>
        private static readonly TimeSpan _remStoreReregistrationRetryInterval = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Limits how many InvokeInternal calls run at once to MaxPoolSize / 2 with integer
        /// division, e.g. a pool size of 9 gives 4 slots; non-invoke operations do not take a slot.
        /// </summary>
        private readonly SemaphoreSlim _invokeSemaphore;

        /// <summary>
        /// Delegates to the gateway multiplexer; the value is sent with every request and also
        /// decides how many event connections are made and whether IG events may be registered.
        /// </summary>
        public bool IsLocalClient { get { return _gateways.IsLocalClient; } }

        /// <summary>
        /// Runs once for the type before any Store exists, so both shared policies are built a
        /// single time and only read afterwards.
        /// </summary>
        static Store()
        {
            AppNameObjectPolicy = new CreatePolicyBuilder().Build();
            AppInfoObjectPolicy = new CreatePolicyBuilder() { GeoServerPushPolicy = GeoServerPushPolicy.Disabled, GeoServerPullPolicy = GeoServerPullPolicy.Disabled }.Build();
        }

        /// <summary>
        /// eventCallback is not called by this class; it is handed to EventRegistration along with
        /// the event connection count computed below.
        /// </summary>
        internal Store(GridConnection gridConnection,
            Func<ObjectKey, EventType, InvokeEventContext, GridConnection, Task<AsyncEventDiposition>>
                eventCallback)
        {
            Name = gridConnection.ConnectionString;
            GridConnection = gridConnection;

            // One more than the configured retries because the first attempt is not a retry; 0
            // retries still gives one attempt.
            _maxAttempts = gridConnection.MaxRequestRetries + 1;

            // Converted once from seconds; Put compares elapsed wall-clock time against it.
            _notReadyTimeout = TimeSpan.FromSeconds(gridConnection.NotReadyTimeoutSecs);

            _logger = GridConnection.LoggerFactory.CreateLogger<Store>();

            _gateways = gridConnection.GatewayMultiplexer;

            // Stays 0 unless a positive count is configured; e.g. a count of 4 gives 4 event
            // connections for a local client and 1 for a remote one.
            var eventGateways = 0;
            if (gridConnection.EventConnectionCount > 0)
            {
                // 0 indicates default behavior no connections and must be remote
                // otherwise we create the specified number of connections if local
                // or 1 connection if remote. The server will reject any attempt to
                // connect a remote client so that should be the only case that
                // ever occurs twice
                eventGateways =
                    _gateways.IsLocalClient
                        ? gridConnection.EventConnectionCount
                        : 1;
            }

            _eventRegistration = new EventRegistration(this,
                eventCallback, eventGateways);

            _invokeSemaphore = new SemaphoreSlim(gridConnection.MaxPoolSize / 2);
        }

        /// <summary>
        /// Registers for events of one app id; the sync and async variants build the same AppID
        /// record and differ only in how EventRegistration sends it.
        /// </summary>
        public Task RegisterForEventHandlingAsync(uint appId, string appName)
        {
            var regRecord = new RegistrationRecord(EventRegistrationType.AppID,
                appId, appName);

            return _eventRegistration.RegisterForEventsAsync(regRecord);
        }

        public void RegisterForEventHandling(uint appId, string appName)
        {
            var regRecord = new RegistrationRecord(EventRegistrationType.AppID,
                appId, appName);

            _eventRegistration.RegisterForEvents(regRecord);
        }

        /// <summary>
        /// Stops handling by registration type and id, so only the AppID registration is affected,
        /// not an invocation grid registration with the same number.
        /// </summary>
        public void UnregisterForEventHandling(uint appId)
        {
            _eventRegistration.StopEventHandling(EventRegistrationType.AppID,
                appId);
        }

        /// <summary>
        /// Invocation grid event handling is refused for remote clients before any record is built;
        /// the name slot of this record type is null.
        /// </summary>
        public void RegisterForIGEventHandling(uint igId)
        {
            if (!IsLocalClient)
                throw new InvalidOperationException(
                    "Cannot handle IG events as a remote client. Connection string must contain \"localhost\" or \"127.0.0.1\".");

            var regRecord = new RegistrationRecord(
                EventRegistrationType.InvocationGrid, igId, null);

            _eventRegistration.RegisterForEvents(regRecord);
        }

        /// <summary>
        /// Core async request path. Each attempt picks a gateway, borrows a pooled connection and
        /// lets requestFunc write the request and read the reply on its stream. Connectivity
        /// failures mark the gateway failed and retry until _maxAttempts; other exceptions are
        /// logged and rethrown. A NoActiveRemoteStores reply triggers a re-registration round and
        /// another attempt, up to 20 rounds, and the gateway behind the final reply gets its
        /// version checked before the response is returned.
        /// </summary>
        private async Task<Response> DoRequestAsync(ObjectKey key,
            IPAddress preferredHost, Func<Stream, Task<Response>> requestFunc,
            CancellationToken ct)
        {
            if (requestFunc == null)
                throw new ArgumentNullException("requestFunc");

            Response response = null;

            // Counts every pass through the loop, including passes made after a re-registration
            // round, so those passes also use up the connectivity retry budget.
            var attempt = 0;
            var geosReregistrationAttempts = 0;

            Gateway gw;
            do
            {
                // Checked at the top of every attempt, so a token cancelled during a retry delay
                // stops the loop before another request is sent.
                ct.ThrowIfCancellationRequested();
                attempt++;

                // Only use direct connection if the client is local to the grid and the
                // ObjectKey is not NullKey.
                if(key.Equals(ObjectKey.NullKey))
                {
                    // The AldaTor spec states that, for ops that do not have an object key (e.g. bulk query,
                    // clear, etc.) the server can decide what node will execute the operation. Up to this point
                    // in the design, and for lower level impl. reasons, the client always invokes these ops
                    // on the INTRASCALE_ASF host. Now, for rest/IVM, the client needs to be able to specify
                    // which gateway will expedite the operation (e.g. Invoke). That's where the preferredHost
                    // parameter here enters the picture. rest/IVM will use the host where IGEventProcessor
                    // resides to expedite the initial post event via an Invoke. Thus, when we are here, this
                    // client is for rest/IVM and preferredHost will never be IPAddress.Any. In other cases,
                    // the preferredHost will equal IpAddress.Any, which is equivalent to not having a pref.
                    if (preferredHost == IPAddress.Any)
                    {
                        // No preference, so any gateway may serve the key-less operation.
                        gw = _gateways.GetRandomGateway();
                    }
                    else
                    {
                        // If GetGateway finds nothing for the preferred host and returns null, the
                        // request still goes out through a random gateway instead of failing.
                        gw = _gateways.GetGateway(preferredHost, forceReconnect: false) ?? _gateways.GetRandomGateway();
                    }
                }
                else
                {
                    // Keyed operations go to the gateway chosen for the key; key is passed by
                    // reference, so any change GetGatewayFor makes is what later attempts route
                    // with.
                    gw = _gateways.GetGatewayFor(ref key);
                }

                try
                {
                    Trace.Log.GetConnectionFromPoolStart(gw.IP.ToString());
                    // Disposing the connection hands it back to the pool, or closes it when
                    // CloseOnDispose was set below.
                    using (var conn = await gw.GetConnectionAsync(ct).ConfigureAwait(false))
                    {
                        Trace.Log.GetConnectionFromPoolStop();
                        var stream = await conn.GetStreamAsync().ConfigureAwait(false);
                        try
                        {
                            // requestFunc writes the request and reads its reply on the same
                            // stream, so one attempt is one full exchange; TouchMetadata packs two
                            // exchanges into one call.
                            response = await requestFunc(stream).ConfigureAwait(false);
                            // Remembered on the pooled connection so that if a later request on it
                            // hits a protocol violation, the error message can show what the
                            // previous exchange returned.
                            conn.PriorResponseType = response.GetType();
                            conn.PriorDataLength = response.DataLength;
                            conn.PriorErrorCode = response.ErrorCode;
                        }
                        catch (ThreadAbortException)
                        {
                            conn.CloseOnDispose = true;
                        }
                        catch (ProtocolViolationException pex)
                        {
                            // mark connection to be closed (don't return connection to pool)
                            conn.CloseOnDispose = true;

                            // this is a fatal error, wrap and rethrow
                            throw new Exception(string.Format(
                                "A protocol error occurred while communicating with the AldaTor service. Prior op's response type: {0}; Prior data len: {1}; Prior result: {2}",
                                conn.PriorResponseType.Name,
                                conn.PriorDataLength, conn.PriorErrorCode), pex);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Connectivity errors are the only retried failures: with _maxAttempts 3,
                    // failures on attempts 1 and 2 mark the gateway failed and loop again, and a
                    // failure on attempt 3 is rethrown. Other exceptions are logged and rethrown
                    // at once.
                    if (MessagingHelper.IsConnectivityException(e))
                    {
                        Trace.Log.ConnectionError();
                        _logger.LogDebug(LoggingEvents.ConnectionError, "Error connecting to {Host}", gw.IP.ToString());
                        if (gw != null)
                        {
                            gw.Failed = true;
                        }

                        if (attempt >= _maxAttempts)
                            throw;
                        // The loop condition is the literal true, so continue starts the next
                        // attempt at the top.
                        continue;
                    }

                    _logger.LogError(LoggingEvents.UnexpectedConnectionError, e, "An unexpected error occurred making request to {Host}.", e);
                    throw;
                }

                // Any other code, success or error, ends the loop and is returned to the caller;
                // NoActiveRemoteStores itself is returned once 20 re-registration rounds have been
                // spent.
                if (response.ErrorCode != ErrorCode.NoActiveRemoteStores
                     || geosReregistrationAttempts >= _maxRemStoreReregistrationAttempts)
                {
                    break;
                }

                // Writes every cached remote store registration back to the grid, then waits 50 ms
                // before resending the same request.
                await ReregisterRemoteStoreAccessAsync().ConfigureAwait(false);
                geosReregistrationAttempts++;
                await Task.Delay(_remStoreReregistrationRetryInterval).ConfigureAwait(false);
            } while (true);

            // Only the gateway that produced the final response is checked, against the version
            // reported in that response.
            await _gateways.CheckGatewayVersionAsync(gw, response.GatewayVersion, ct).ConfigureAwait(false);

            return response;
        }

        /// <summary>
        /// Blocking twin of DoRequestAsync with the same gateway choice, retry budget and
        /// re-registration rules; it sleeps the thread between rounds and checks the gateway
        /// version without a token.
        /// </summary>
        private Response DoRequest(ObjectKey key, IPAddress preferredHost,
             Func<Stream, Response> requestFunc, CancellationToken ct)
        {
            if (requestFunc == null)
                throw new ArgumentNullException("requestFunc");

            // Declared before the loop so the version check after it sees the gateway used by the
            // last attempt.
            Gateway gw = null;

            Response response = null;

            var attempt = 0;
            var geosReregistrationAttempts = 0;
            do
            {
                ct.ThrowIfCancellationRequested();
                attempt++;

                // Only use direct connection if the client is local to the grid and the
                // ObjectKey is not NullKey.
                if (key.Equals(ObjectKey.NullKey))
                {
                    // The AldaTor spec states that, for ops that do not have an object key (e.g. bulk query,
                    // clear, etc.) the server can decide what node will execute the operation. Up to this point
                    // in the design, and for lower level impl. reasons, the client always invokes these ops
                    // on the INTRASCALE_ASF host. Now, for rest/IVM, the client needs to be able to specify
                    // which gateway will expedite the operation (e.g. Invoke). That's where the preferredHost
                    // parameter here enters the picture. rest/IVM will use the host where IGEventProcessor
                    // resides to expedite the initial post event via an Invoke. Thus, when we are here, this
                    // client is for rest/IVM and preferredHost will never be IPAddress.Any. In other cases,
                    // the preferredHost will equal IpAddress.Any, which is equivalent to not having a pref.
                    if (preferredHost == IPAddress.Any)
                    {
                        gw = _gateways.GetRandomGateway();
                    }
                    else
                    {
                        gw = _gateways.GetGateway(preferredHost, forceReconnect: false) ?? _gateways.GetRandomGateway();
                    }
                }
                else
                {
                    gw = _gateways.GetGatewayFor(ref key);
                }

                try
                {
                    Trace.Log.GetConnectionFromPoolStart(gw.IP.ToString());
                    // Blocking pool checkout; the connection is returned or closed on dispose as
                    // in the async path.
                    using (var conn = gw.GetConnection())
                    {
                        Trace.Log.GetConnectionFromPoolStop();
                        var stream = conn.GetStream();
                        try
                        {
                            response = requestFunc(stream);
                            conn.PriorResponseType = response.GetType();
                            conn.PriorDataLength = response.DataLength;
                            conn.PriorErrorCode = response.ErrorCode;
                        }
                        catch (ThreadAbortException)
                        {
                            conn.CloseOnDispose = true;
                        }
                        catch (ProtocolViolationException pex)
                        {
                            // mark connection to be closed (don't return connection to pool)
                            conn.CloseOnDispose = true;

                            // this is a fatal error, wrap and rethrow
                            throw new Exception(string.Format(
                                "A protocol error occurred while communicating with the AldaTor service. Prior op's response type: {0}; Prior data len: {1}; Prior result: {2}",
                                conn.PriorResponseType.Name,
                                conn.PriorDataLength, conn.PriorErrorCode), pex);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Same budget as the async path: a connectivity failure is rethrown once every
                    // loop pass so far, re-registration passes included, adds up to _maxAttempts.
                    if (MessagingHelper.IsConnectivityException(e))
                    {
                        Trace.Log.ConnectionError();
                        _logger.LogDebug(LoggingEvents.ConnectionErrorAsync, "Error connecting to {Host}", gw.IP.ToString());
                        if (gw != null)
                        {
                            gw.Failed = true;
                        }

                        if (attempt >= _maxAttempts)
                            throw;
                        continue;
                    }

                    _logger.LogError(LoggingEvents.UnexpectedConnectionErrorAsync, e, "An unexpected error occurred making request to {Host}.", e);
                    throw;
                }

                if (response.ErrorCode != ErrorCode.NoActiveRemoteStores
                     || geosReregistrationAttempts >= _maxRemStoreReregistrationAttempts)
                {
                    break;
                }

                ReregisterRemoteStoreAccess();
                geosReregistrationAttempts++;
                // Blocks the thread for the 50 ms pause; the token is not observed during it, only
                // at the next loop start.
                Thread.Sleep(_remStoreReregistrationRetryInterval);
            } while (true);

            _gateways.CheckGatewayVersion(gw, response.GatewayVersion);

            return response;
        }

        /// <summary>
        /// Reads one object by key. The flags go both to the request writer and to
        /// ReadReadResponse, so the reply is parsed for the same kind of read that was sent;
        /// changing one without the other would mismatch them.
        /// </summary>
        public async Task<ReadResponse> ReadAsync(ObjectKey key, LockToken lockToken,
            VersionToken version, ReadFlags flags, byte[] keyList = null, ObjectKey? mmfKey = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null key would make DoRequestAsync treat the read as key-less and send it to an
            // arbitrary gateway, so it is rejected up front.
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            // IPAddress.Any means no host preference; with a real key it is ignored anyway because
            // routing follows the key.
            var response = await DoRequestAsync(key, IPAddress.Any,
                async stream =>
                {
                    await ReadRequest.WriteToStreamAsync(stream, key, version, flags, lockToken, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    return await ReadResponse.ReadReadResponseAsync(stream, flags).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);

            // Unlike other ops, reads may also return transferred locks
            // Both cases are identical (LockToken is uint) and we know its the same
            // op type so we can cast directly
            return (ReadResponse)response;
        }

        /// <summary>
        /// Blocking counterpart of ReadAsync with the same checks and parsing.
        /// </summary>
        public ReadResponse Read(ObjectKey key,
            LockToken lockToken, VersionToken version, ReadFlags flags, byte[] keyList = null,
            ObjectKey? mmfKey = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var response = DoRequest(key, IPAddress.Any,
                stream =>
                {
                    ReadRequest.WriteToStream(stream, key, version, flags, lockToken, IsLocalClient);
                    return ReadResponse.ReadReadResponse(stream, flags);
                }, cancellationToken);

            // Unlike other ops, reads may also return transferred locks
            // Both cases are identical (LockToken is uint) and we know its the same
            // op type so we can cast directly
            return (ReadResponse)response;
        }

        /// <summary>
        /// Reads the string-key form produced by ToObjectKeyForStringKey with no lock token, no
        /// version condition and flags 0.
        /// </summary>
        public Task<ReadResponse> ReadKeystringAsync(ObjectKey key, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            return ReadAsync(key.ToObjectKeyForStringKey(), LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?), cancellationToken);
        }

        public ReadResponse ReadKeystring(ObjectKey key, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            return Read(key.ToObjectKeyForStringKey(), LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?), cancellationToken);
        }

        /// <summary>
        /// Writes an object and, when the grid answers NotReady and a timeout is configured,
        /// resends the identical request until another answer arrives, the timeout passes or
        /// cancellation is requested. With a 3 s timeout, the first NotReady stamps the start time;
        /// retries in the first second wait 5 ms, later ones 10 ms, and a NotReady seen after more
        /// than 3 s is returned to the caller.
        /// </summary>
        public async Task<PutResponse> PutAsync(
            ObjectKey key, VersionToken version, LockToken lockToken,
            MemoryStream objectData, byte[] encodedKeyString,
            IStreamable propertySpec, PutFlags flags, CreatePolicy policy, uint chunkKeyCount = 0,
            uint effectiveChunkSize = 0, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            // MinValue marks that no NotReady has been seen yet, so the clock starts at the first
            // NotReady rather than at the first attempt.
            var retryStartTime = DateTime.MinValue;

            Response response;
            do
            {
                response = await DoRequestAsync(key, IPAddress.Any,
                    async stream =>
                    {
                        // The lock token produced by the request writer is what the reply parser
                        // receives, not the caller's lockToken argument.
                        var lockToken1 = await PutRequest.WriteToStreamAsync(stream, key, version,
                            lockToken, objectData,
                            encodedKeyString, propertySpec, flags, policy, IsLocalClient, 0, 0, cancellationToken).ConfigureAwait(false);
                        return await PutResponse.ReadResponseAsync(stream, flags, lockToken1).ConfigureAwait(false);
                    }, cancellationToken).ConfigureAwait(false);

                // Only NotReady is retried here; connectivity retries have already happened inside
                // DoRequestAsync for each pass.
                if (response.ErrorCode == ErrorCode.NotReady && _notReadyTimeout > TimeSpan.Zero)
                {
                    if (retryStartTime == DateTime.MinValue)
                    {
                        retryStartTime = DateTime.UtcNow;
                    }

                    var elapsed = DateTime.UtcNow - retryStartTime;
                    if (elapsed > _notReadyTimeout)
                    {
                        _logger.LogTrace(LoggingEvents.LowMemRetriesExhausted, "{ErrorCode} retries exhausted during PutAsync, returning error.", response.ErrorCode);
                        break;
                    }

                    _logger.LogTrace(LoggingEvents.LowMemRetry, "PutAsync operation returned {ErrorCode}, retrying.", response.ErrorCode);
                    // Delay to give grid time to apply new state (client will be informed of NotReady condition at a time that
                    // may precede grid transitioning to a ready state). So we retry until grid is ready or NotReadyTimeout
                    // is reached. We delay 5 ms for retries in the first second of waiting, as client's partition map is
                    // updated about every 10 ms and this helps reduce wait. We maintain a 10 ms (max) delay for waits longer
                    // than 1 second to avoid as much spamming of cores as possible.
                    await Task.Delay((elapsed < TimeSpan.FromSeconds(1)) ? 5 : _setRemStoreLockRetryDelayMs, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    break;
                }
            } while (!cancellationToken.IsCancellationRequested);

            // If cancellation is seen at the loop condition, the last response, still NotReady, is
            // returned; a cancellation during Task.Delay throws OperationCanceledException
            // instead.
            return (PutResponse)response;
        }

        /// <summary>
        /// Blocking twin of PutAsync; Thread.Sleep does not watch the token, so cancellation is
        /// only noticed at the loop condition, and the last NotReady response is then returned.
        /// </summary>
        public PutResponse Put(ObjectKey key, VersionToken version,
            LockToken lockToken, MemoryStream objectData, byte[] encodedKeyString,
            IStreamable propertySpec, PutFlags flags, CreatePolicy policy, uint chunkKeyCount = 0,
            uint effectiveChunkSize = 0, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            Response response;
            var retryStartTime = DateTime.MinValue;

            do
            {
                response = DoRequest(key, IPAddress.Any,
                    stream =>
                    {
                        var lockToken1 = PutRequest.WriteToStream(stream, key, version, lockToken,
                            objectData, encodedKeyString, propertySpec, flags, policy, IsLocalClient, 0, 0);
                        return PutResponse.ReadResponse(stream, flags, lockToken1);
                    }, cancellationToken);

                if (response.ErrorCode == ErrorCode.NotReady && _notReadyTimeout > TimeSpan.Zero)
                {
                    if (retryStartTime == DateTime.MinValue)
                    {
                        retryStartTime = DateTime.UtcNow;
                    }

                    var elapsed = DateTime.UtcNow - retryStartTime;
                    if (elapsed > _notReadyTimeout)
                    {
                        _logger.LogTrace(LoggingEvents.LowMemRetriesExhausted, "{ErrorCode} retries exhausted during Put, returning error.", response.ErrorCode);
                        break;
                    }

                    _logger.LogTrace(LoggingEvents.LowMemRetry, "Put operation returned {ErrorCode}, retrying.", response.ErrorCode);
                    // Delay to give grid time to apply new state (client will be informed of NotReady condition at a time that
                    // may precede grid transitioning to a ready state). So we retry until grid is ready or NotReadyTimeout
                    // is reached. We delay 5 ms for retries in the first second of waiting, as client's partition map is
                    // updated about every 10 ms and this helps reduce wait. We maintain a 10 ms (max) delay for waits longer
                    // than 1 second to avoid as much spamming of cores as possible.
                    Thread.Sleep((elapsed < TimeSpan.FromSeconds(1)) ? 5 : _setRemStoreLockRetryDelayMs);
                }
                else
                {
                    break;
                }
            } while (!cancellationToken.IsCancellationRequested);

            return (PutResponse)response;
        }

        /// <summary>
        /// Stores the app name as ASCII bytes under the app's name-registration key; characters
        /// outside ASCII become '?'. ObjMustNotExist with ObjectAlreadyExists accepted means the
        /// first name written for an id stays, and later calls for that id succeed without changing
        /// it.
        /// </summary>
        public async Task RegisterAppNameAsync(uint appId, string appName, CancellationToken cancellationToken = default(CancellationToken))
        {
            var key = ObjectKey.ObjectKeyForAppNameRegistration(appId);
            var encoding = System.Text.Encoding.ASCII;
            var bytes = encoding.GetBytes(appName);
            var resp = await this.PutAsync(key, VersionToken.Empty, LockToken.Empty,
                new MemoryStream(bytes), null, null, PutFlags.ObjMustNotExist, AppNameObjectPolicy).ConfigureAwait(false);
            if (resp.ErrorCode != ErrorCode.Success && resp.ErrorCode != ErrorCode.ObjectAlreadyExists)
                throw AldatorException.GetException("register cache name",
                    (int)resp.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Blocking version with the same create-once rule.
        /// </summary>
        public void RegisterAppName(uint appId, string appName, CancellationToken cancellationToken = default(CancellationToken))
        {
            var key = ObjectKey.ObjectKeyForAppNameRegistration(appId);
            var encoding = System.Text.Encoding.ASCII;
            var bytes = encoding.GetBytes(appName);
            var resp = this.Put(key, VersionToken.Empty, LockToken.Empty,
                new MemoryStream(bytes), null, null, PutFlags.ObjMustNotExist, AppNameObjectPolicy);
            if (resp.ErrorCode != ErrorCode.Success && resp.ErrorCode != ErrorCode.ObjectAlreadyExists)
                throw AldatorException.GetException("register cache name",
                    (int)resp.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Deletes an object, optionally conditioned on version and lock token; the reply code is
        /// returned for the caller to interpret rather than thrown.
        /// </summary>
        public async Task<RemoveResponse> RemoveAsync(ObjectKey key,
            VersionToken version, LockToken lockToken, RemoveFlags flags, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var response = await this.DoRequestAsync(key, IPAddress.Any,
                async stream =>
                {
                    await RemoveRequest.WriteToStreamAsync(stream, key, version, lockToken, flags, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    return await RemoveResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);

            return (RemoveResponse)response;
        }

        /// <summary>
        /// Blocking counterpart of RemoveAsync.
        /// </summary>
        public RemoveResponse Remove(ObjectKey key,
            VersionToken version, LockToken lockToken, RemoveFlags flags, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var response = this.DoRequest(key, IPAddress.Any,
                stream =>
                {
                    RemoveRequest.WriteToStream(stream, key, version, lockToken, flags, IsLocalClient);
                    return RemoveResponse.ReadResponse(stream);
                }, cancellationToken);

            return (RemoveResponse)response;
        }


        /// <summary>
        /// Locks an object. When the caller supplied a token and the lock succeeded, the caller's
        /// token and the returned token are passed to LockToken.ValidateResponseToken; with an
        /// empty token no check is made and the token in the response is the one the caller must
        /// use later.
        /// </summary>
        public async Task<AcquireLockResponse> AcquireLockAsync(ObjectKey key, LockToken lockToken, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var result = await DoRequestAsync(key, IPAddress.Any,
                async stream =>
                {
                    await AcquireLockRequest.WriteToStreamAsync(stream, key, lockToken, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    return await AcquireLockResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false) as AcquireLockResponse;

            if (result.ErrorCode == ErrorCode.Success && !lockToken.IsEmpty)
            {
                LockToken.ValidateResponseToken(lockToken, result.LockToken);
            }

            return result;
        }

        /// <summary>
        /// Blocking counterpart with the same token check.
        /// </summary>
        public AcquireLockResponse AcquireLock(ObjectKey key, LockToken lockToken, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var result = DoRequest(key, IPAddress.Any,
                stream =>
                {
                    AcquireLockRequest.WriteToStream(stream, key, lockToken, IsLocalClient);
                    return AcquireLockResponse.ReadResponse(stream);
                }, cancellationToken) as AcquireLockResponse;

            if (result.ErrorCode == ErrorCode.Success && !lockToken.IsEmpty)
            {
                LockToken.ValidateResponseToken(lockToken, result.LockToken);
            }

            return result;
        }

        /// <summary>
        /// Releases a lock held under lockToken; the error code is returned unchecked.
        /// </summary>
        public async Task<ReleaseLockResponse> ReleaseLockAsync(ObjectKey key, LockToken lockToken, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var response = await DoRequestAsync(key, IPAddress.Any,
                async stream =>
                {
                    await ReleaseLockRequest.WriteToStreamAsync(stream, key, lockToken, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    return await ReleaseLockResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);

            return (ReleaseLockResponse)response;
        }

        public ReleaseLockResponse ReleaseLock(ObjectKey key, LockToken lockToken, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var response = this.DoRequest(key, IPAddress.Any,
                stream =>
                {
                    ReleaseLockRequest.WriteToStream(stream, key, lockToken, IsLocalClient);
                    return ReleaseLockResponse.ReadResponse(stream);
                }, cancellationToken);

            return (ReleaseLockResponse)response;
        }

        /// <summary>
        /// Fetches an object's metadata through the key's gateway.
        /// </summary>
        public async Task<GetMetadataResponse> GetMetadataAsync(ObjectKey key, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            return (GetMetadataResponse)await this.DoRequestAsync(key, IPAddress.Any,
                async stream =>
                {
                    await GetMetadataRequest.WriteToStreamAsync(stream, key, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    return await GetMetadataResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);
        }


        public GetMetadataResponse GetMetadata(ObjectKey key, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            return (GetMetadataResponse)this.DoRequest(key, IPAddress.Any,
                stream =>
                {
                    GetMetadataRequest.WriteToStream(stream, key, IsLocalClient);
                    return GetMetadataResponse.ReadResponse(stream);
                }, cancellationToken);
        }


        /// <summary>
        /// Touches an object by reading its metadata and writing the same metadata straight back
        /// inside one lambda. Both exchanges share a pooled connection and one retry scope, so a
        /// connectivity error during the update resends the read as well. If the read fails, a
        /// synthetic UpdateMetadataResponse carries its error code so the outer cast and ErrorCode
        /// access still work.
        /// </summary>
        public ErrorCode TouchMetadata(ObjectKey key, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            return ((UpdateMetadataResponse)this.DoRequest(key, IPAddress.Any,
                stream =>
                {
                    GetMetadataRequest.WriteToStream(stream, key, IsLocalClient);
                    var getMetadataResponse = GetMetadataResponse.ReadResponse(stream);

                    if (getMetadataResponse.ErrorCode == ErrorCode.Success)
                    {
                        // Writes back the metadata just read, with no lock and no put flags.
                        UpdateMetadataRequest.WriteToStream(stream, key, getMetadataResponse.SydavanObjMetadata,
                            LockToken.Empty, PutFlags.None, IsLocalClient);
                        return UpdateMetadataResponse.ReadResponse(stream, PutFlags.None, LockToken.Empty);
                    }
                    else
                    {
                        return new UpdateMetadataResponse { ErrorCode = getMetadataResponse.ErrorCode };
                    }
                }, cancellationToken)).ErrorCode;
        }

        /// <summary>
        /// Async twin of TouchMetadata with the same two-step exchange.
        /// </summary>
        public async Task<ErrorCode> TouchMetadataAsync(ObjectKey key, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            return ((UpdateMetadataResponse)await this.DoRequestAsync(key, IPAddress.Any,
                async stream =>
                {
                    await GetMetadataRequest.WriteToStreamAsync(stream, key, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    var getMetadataResponse = await GetMetadataResponse.ReadResponseAsync(stream).ConfigureAwait(false);

                    if (getMetadataResponse.ErrorCode == ErrorCode.Success)
                    {
                        await UpdateMetadataRequest.WriteToStreamAsync(stream, key, getMetadataResponse.SydavanObjMetadata,
                            LockToken.Empty, PutFlags.None, IsLocalClient, cancellationToken).ConfigureAwait(false);
                        return await UpdateMetadataResponse.ReadResponseAsync(stream, PutFlags.None, LockToken.Empty).ConfigureAwait(false);
                    }
                    else
                    {
                        return new UpdateMetadataResponse { ErrorCode = getMetadataResponse.ErrorCode };
                    }
                }, cancellationToken).ConfigureAwait(false)).ErrorCode;
        }

        /// <summary>
        /// Clear targets a whole app, so it is sent with NullKey and DoRequestAsync routes it to a
        /// random gateway.
        /// </summary>
        public async Task<ClearResponse> ClearAsync(uint appId, CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await this.DoRequestAsync(ObjectKey.NullKey,
                IPAddress.Any, async stream =>
                {
                    await ClearRequest.WriteToStreamAsync(stream, appId, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    return await ClearResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);

            return (ClearResponse)response;
        }

        /// <summary>
        /// Blocking counterpart of ClearAsync.
        /// </summary>
        public ClearResponse Clear(uint appId, CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = this.DoRequest(ObjectKey.NullKey, IPAddress.Any,
                stream =>
                {
                    ClearRequest.WriteToStream(stream, appId, IsLocalClient);
                    return ClearResponse.ReadResponse(stream);
                }, cancellationToken);

            return (ClearResponse)response;
        }

        /// <summary>
        /// Shared async path for the invoke-style operations below. The order is: take an invoke
        /// slot, store an object parameter in the grid, send the invoke, remove the parameter
        /// object, release the slot. A single token derived from timeout covers the slot wait, the
        /// parameter put, the request and the removal.
        /// </summary>
        private async Task<InvokeResponse> InvokeInternalAsync(
            InvokeOperation op, uint appId, ObjectKey key,
            IStreamable querySpec, InvokeParamHolder invokeParam, ulong invokeOp, ulong mergeOp,
            uint ig, TimeSpan timeout)
        {
            // A null holder becomes None so the property checks below need no null test.
            if (invokeParam == null)
                invokeParam = InvokeParamHolder.None;

            CancellationToken ct;
            CancellationTokenSource cancellationTokenSource = null;
            // TimeSpan.Zero means no deadline; any other value cancels the token once it elapses
            // from this point, so time spent waiting for a slot counts against it.
            if (timeout == TimeSpan.Zero)
            {
                ct = CancellationToken.None;
            }
            else
            {
                cancellationTokenSource = new CancellationTokenSource(timeout);
                ct = cancellationTokenSource.Token;
            }

            // Set only after the wait succeeds, so a wait cancelled by the timeout does not
            // release a slot it never took, which would raise the count above its limit.
            var semaphoreEntered = false;
            try
            {
                await _invokeSemaphore.WaitAsync(ct).ConfigureAwait(false);
                semaphoreEntered = true;

                // Create the in-grid object for the invoke param if it is not a string but
                // has an actual length. The latter is to avoid the server having to do
                // an unnecessary read from the grid. Also, check the invoke param
                // type to determine object placement. Parameter objects are always
                // placed in the grid, but other types may be passed by value in the
                // ObjectKey.
                if (invokeParam.InvokeParamType == InvokeParamType.Object &&
                    invokeParam.Length > 0)
                {
                    // If this create fails it throws before the invoke is sent; the removal in the
                    // finally below is not reached because that finally guards only the request.
                    await CreateInvokeParamObjectAsync(invokeParam, timeout, ct).ConfigureAwait(false);
                }

                Response response;
                try
                {
                    response = await DoRequestAsync(key, IPAddress.Any,
                       async stream =>
                       {
                           await InvokeRequest.WriteToStreamAsync(
                               stream, op, appId, key, querySpec, invokeParam,
                               invokeOp, mergeOp, ig, timeout, IsLocalClient, ct).ConfigureAwait(false);
                           return await InvokeResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                       }, ct).ConfigureAwait(false);
                }
                finally
                {
                    // Remove in-grid object for invoke param, if present.
                    try
                    {
                        if (invokeParam.InvokeParamType == InvokeParamType.Object
                            && invokeParam.Length > 0)
                        {
                            // Uses the same token, so after the timeout has fired this removal
                            // throws at once, is logged below, and the object is left to the
                            // expiry set by its create policy.
                            await RemoveInvokeParamObjectAsync(invokeParam, ct).ConfigureAwait(false);
                        }
                    }
                    catch (Exception e)
                    {
                        // Removal problems are logged rather than thrown so they do not replace
                        // the invoke's own result or exception.
                        _logger.LogWarning(e, "Error removing invoke parameter object (async). AppId {AppId}, InvokeOp {InvokeOp}, MergeOp {MergeOp}, IG {IG}", appId, invokeOp, mergeOp, ig);
                    }
                }

                return (InvokeResponse)response;
            }
            finally
            {
                if (semaphoreEntered)
                {
                    _invokeSemaphore.Release();
                }
                // Disposed only after the last operation using its token has finished.
                cancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Blocking twin of InvokeInternalAsync; Wait(ct) throws OperationCanceledException if the
        /// timeout fires while waiting for a slot.
        /// </summary>
        private InvokeResponse InvokeInternal(
            InvokeOperation op, uint appId, ObjectKey key,
            IStreamable querySpec, InvokeParamHolder invokeParam, ulong invokeOp, ulong mergeOp,
            uint ig, TimeSpan timeout)
        {
            if (invokeParam == null)
                invokeParam = InvokeParamHolder.None;

            CancellationToken ct;
            CancellationTokenSource cancellationTokenSource = null;
            if (timeout == TimeSpan.Zero)
            {
                ct = CancellationToken.None;
            }
            else
            {
                cancellationTokenSource = new CancellationTokenSource(timeout);
                ct = cancellationTokenSource.Token;
            }

            Response response;
            var semaphoreEntered = false;
            try
            {
                _invokeSemaphore.Wait(ct);
                semaphoreEntered = true;

                // Create the in-grid object for the invoke param if it is not a string but
                // has an actual length. The latter is to avoid the server having to do
                // an unnecessary read from the grid. Also, check the invoke param
                // type to determine object placement. Parameter objects are always
                // placed in the grid, but other types may be passed by value in the
                // ObjectKey.
                if (invokeParam.InvokeParamType == InvokeParamType.Object
                    && invokeParam.Length > 0)
                {
                    CreateInvokeParamObject(invokeParam, timeout, ct);
                }

                try
                {
                    response = DoRequest(key, IPAddress.Any, stream =>
                    {
                        InvokeRequest.WriteToStream(
                            stream, op, appId, key, querySpec, invokeParam,
                            invokeOp, mergeOp, ig, timeout, IsLocalClient);
                        return InvokeResponse.ReadResponse(stream);
                    }, ct);
                }
                finally
                {
                    // Remove in-grid object for invoke param, if present.
                    try
                    {
                        if (invokeParam.InvokeParamType == InvokeParamType.Object
                            && invokeParam.Length > 0)
                        {
                            // RemoveInvokeParamObject does not forward ct to Remove, so in this
                            // blocking path the removal is attempted even after the timeout.
                            RemoveInvokeParamObject(invokeParam, ct);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(e, "Error removing invoke parameter object. AppId {AppId}, InvokeOp {InvokeOp}, MergeOp {MergeOp}, IG {IG}", appId, invokeOp, mergeOp, ig);
                    }
                }
            }
            finally
            {
                if (semaphoreEntered)
                {
                    _invokeSemaphore.Release();
                }
                cancellationTokenSource?.Dispose();
            }

            // response is definitely assigned here because every path that skips the assignment
            // leaves through an exception.
            return (InvokeResponse)response;
        }

        /// <summary>
        /// The object's timeout is the invoke timeout itself. ObjMustNotExist makes an existing
        /// object at the parameter key an error instead of an overwrite, and any code other than
        /// Success throws with the key in the message.
        /// </summary>
        private async Task CreateInvokeParamObjectAsync(InvokeParamHolder invokeParam, TimeSpan timeout, CancellationToken ct)
        {
            // Create a policy that will ensure that the in-grid object is removed automatically
            // when the invoke timeout expires. The client will always attempt to remove it after
            // the invoke completes, but this measure should ensure that the server can recover
            // from situations where the client is unable to do so (e.g. crash or terminate).
            var policyBuilder = new CreatePolicyBuilder()
            {
                Timeout = timeout,
                TimeoutType = TimeoutType.Absolute,
                PreemptionPriority = PreemptionPriority.Normal,
                GeoServerPushPolicy = GeoServerPushPolicy.Disabled,
                GeoServerPullPolicy = GeoServerPullPolicy.Disabled
            };

            var response = await PutAsync(invokeParam.ObjKey, VersionToken.Empty, LockToken.Empty,
               invokeParam.AsMemoryStream(), null, null, PutFlags.ObjMustNotExist,
               policyBuilder.Build(), cancellationToken: ct).ConfigureAwait(false);

            if (response.ErrorCode != ErrorCode.Success)
                throw AldatorException.GetException("create invoke param object",
                    (int)response.ErrorCode, invokeParam.ObjKey.ToString());
        }

        /// <summary>
        /// Blocking twin of CreateInvokeParamObjectAsync with the same policy and error rule.
        /// </summary>
        private void CreateInvokeParamObject(InvokeParamHolder invokeParam, TimeSpan timeout, CancellationToken ct)
        {
            // Create a policy that will ensure that the in-grid object is removed automatically
            // when the invoke timeout expires. The client will always attempt to remove it after
            // the invoke completes, but this measure should ensure that the server can recover
            // from situations where the client is unable to do so (e.g. crash or terminate).
            var policyBuilder = new CreatePolicyBuilder()
            {
                Timeout = timeout,
                TimeoutType = TimeoutType.Absolute,
                PreemptionPriority = PreemptionPriority.Normal,
                GeoServerPushPolicy = GeoServerPushPolicy.Disabled,
                GeoServerPullPolicy = GeoServerPullPolicy.Disabled
            };

            var response = Put(invokeParam.ObjKey, VersionToken.Empty, LockToken.Empty,
               invokeParam.AsMemoryStream(), null, null, PutFlags.ObjMustNotExist,
               policyBuilder.Build(), cancellationToken: ct);

            if (response.ErrorCode != ErrorCode.Success)
                throw AldatorException.GetException("create invoke param object",
                    (int)response.ErrorCode, invokeParam.ObjKey.ToString());
        }

        /// <summary>
        /// Reads the parameter object named by the event context's ParamsKey and returns its bytes;
        /// any code other than Success throws with that key in the message.
        /// </summary>
        public byte[] ReadInvokeParamObject(InvokeEventContext invokeEventContext, CancellationToken ct)
        {
            var getResponse = Read(invokeEventContext.ParamsKey,
                LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?));

            if (getResponse.ErrorCode != ErrorCode.Success)
                throw AldatorException.GetException("Read invoke param object",
                    (int)getResponse.ErrorCode, invokeEventContext.ParamsKey.ToString());

            return getResponse.ObjectData;
        }

        /// <summary>
        /// Async twin of ReadInvokeParamObject.
        /// </summary>
        public async Task<byte[]> ReadInvokeParamObjectAsync(InvokeEventContext invokeEventContext, CancellationToken ct)
        {
            var getResponse = await ReadAsync(invokeEventContext.ParamsKey,
                LockToken.Empty, VersionToken.Empty, ReadFlags.None, null, default(ObjectKey?)).ConfigureAwait(false);

            if (getResponse.ErrorCode != ErrorCode.Success)
                throw AldatorException.GetException("Async read invoke param object",
                    (int)getResponse.ErrorCode, invokeEventContext.ParamsKey.ToString());

            return getResponse.ObjectData;
        }

        /// <summary>
        /// ObjectNotFound counts as success because the object may already be gone, for example
        /// through its create policy timeout; other failures throw.
        /// </summary>
        public void RemoveInvokeParamObject(InvokeParamHolder invokeParam, CancellationToken ct)
        {
            var removeResponse = Remove(invokeParam.ObjKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None);

            if (removeResponse.ErrorCode != ErrorCode.Success && removeResponse.ErrorCode != ErrorCode.ObjectNotFound)
                throw AldatorException.GetException("Remove invoke param object",
                    (int)removeResponse.ErrorCode, invokeParam.ObjKey.ToString());
        }

        /// <summary>
        /// Async twin; here ct is forwarded to RemoveAsync, so a cancelled token makes the removal
        /// throw before it is sent.
        /// </summary>
        public async Task RemoveInvokeParamObjectAsync(InvokeParamHolder invokeParam, CancellationToken ct)
        {
            var removeResponse = await RemoveAsync(invokeParam.ObjKey,
                VersionToken.Empty, LockToken.Empty, RemoveFlags.None, ct).ConfigureAwait(false);

            if (removeResponse.ErrorCode != ErrorCode.Success && removeResponse.ErrorCode != ErrorCode.ObjectNotFound)
                throw AldatorException.GetException("Async remove invoke param object",
                    (int)removeResponse.ErrorCode, invokeParam.ObjKey.ToString());
        }

        /// <summary>
        /// Counts matching objects by running a Count invoke over the app with no key, no parameter
        /// and no timeout; ResultData begins with a key list header whose KeyCount is the answer.
        /// </summary>
        public async Task<long> CountAsync(uint appId, IStreamable querySpec)
        {
            var response = await InvokeInternalAsync(InvokeOperation.Count,
                appId, ObjectKey.NullKey, querySpec, InvokeParamHolder.None, 0, 0, 0, TimeSpan.Zero).ConfigureAwait(false);
            if (response.ErrorCode == ErrorCode.Success)
            {
                var keyListHeader = KeyListHeader.Deserialize(response.ResultData);
                return keyListHeader.KeyCount;
            }
            throw AldatorException.GetException("count",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Blocking counterpart of CountAsync.
        /// </summary>
        public long Count(uint appId, IStreamable querySpec)
        {
            var response = InvokeInternal(InvokeOperation.Count, appId,
                ObjectKey.NullKey, querySpec, InvokeParamHolder.None, 0, 0, 0, TimeSpan.Zero);
            if (response.ErrorCode == ErrorCode.Success)
            {
                var keyListHeader = KeyListHeader.Deserialize(response.ResultData);
                return keyListHeader.KeyCount;
            }
            throw AldatorException.GetException("count",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Same invoke as Count but with the Query operation; ResultData is wrapped as an
        /// ObjectKeyCollection of the matching keys.
        /// </summary>
        public async Task<ObjectKeyCollection> QueryAsync(uint appId, IStreamable querySpec)
        {
            var response = await InvokeInternalAsync(InvokeOperation.Query, appId,
                ObjectKey.NullKey, querySpec, InvokeParamHolder.None, 0, 0, 0,TimeSpan.Zero).ConfigureAwait(false);
            if (response.ErrorCode == ErrorCode.Success)
            {
                return new ObjectKeyCollection(response.ResultData, true);
            }
            throw AldatorException.GetException("query",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Blocking counterpart of QueryAsync.
        /// </summary>
        public ObjectKeyCollection Query(uint appId, IStreamable querySpec)
        {
            var response = InvokeInternal(InvokeOperation.Query, appId,
                ObjectKey.NullKey, querySpec, InvokeParamHolder.None, 0, 0, 0, TimeSpan.Zero);
            if (response.ErrorCode == ErrorCode.Success)
            {
                return new ObjectKeyCollection(response.ResultData, true);
            }
            throw AldatorException.GetException("query",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Posts an event to the object at key, sending paramObj as the invoke parameter with the
        /// given timeout and invocation grid id. A successful reply must be a SimpleInvoke reply;
        /// anything else is treated as a protocol violation.
        /// </summary>
        public async Task<InvokeReply> PostEventAsync(ObjectKey key, byte[] paramObj, TimeSpan timeout, uint ig)
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            // paramObj is wrapped whole, offset 0 and full length; an empty array gives a holder
            // of length 0, which the Length > 0 checks in InvokeInternal do not park in the grid.
            var invokeParam = paramObj == null ? InvokeParamHolder.None :
                        InvokeParamHolder.Create(paramObj, 0, paramObj.Length);

            var response = await this.InvokeInternalAsync(InvokeOperation.PostEvent,
                key.AppId, key, null, invokeParam, 0, 0, ig, timeout).ConfigureAwait(false);
            if (response.ErrorCode == ErrorCode.Success)
            {
                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.Reserved != (int)InvokeContext.InvokeOp.SimpleInvoke)
                    throw new ProtocolViolationException("Unexpected invoke operation type in reply from post event.");
                return invokeResponse;
            }
            throw AldatorException.GetException("post event",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Blocking counterpart of PostEventAsync.
        /// </summary>
        public InvokeReply PostEvent(ObjectKey key, byte[] paramObj, TimeSpan timeout, uint ig)
        {
            if (key.IsNullKey)
                throw new ArgumentException("key is empty", "key");

            var invokeParam = paramObj == null ? InvokeParamHolder.None :
                        InvokeParamHolder.Create(paramObj, 0, paramObj.Length);

            var response = this.InvokeInternal(InvokeOperation.PostEvent,
                key.AppId, key, null, invokeParam, 0, 0, ig, timeout);
            if (response.ErrorCode == ErrorCode.Success)
            {
                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.Reserved != (int)InvokeContext.InvokeOp.SimpleInvoke)
                    throw new ProtocolViolationException("Unexpected invoke operation type in reply from post event.");
                return invokeResponse;
            }
            throw AldatorException.GetException("post event",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Lists registered app names: a Query invoke on the AppNames system app returns the keys
        /// of the name objects, and each is then read and decoded as ASCII. Keys whose object
        /// vanished between the query and the read are skipped, so the list can be shorter than the
        /// query result; other read errors throw.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetAppNamesAsync(CancellationToken cancellationToken)
        {
            var response = await this.InvokeInternalAsync(InvokeOperation.Query,
                SystemAppIds.AppNames, ObjectKey.NullKey, null, InvokeParamHolder.None, 0, 0, 0, TimeSpan.Zero).ConfigureAwait(false);
            if (response.ErrorCode == ErrorCode.Success)
            {
                var results = new ObjectKeyCollection(response.ResultData, true);
                // Sized to the key count as an upper bound.
                var appNames = new List<string>(results.Count);
                foreach (var key in results)
                {
                    // Checked before each read; the token is also passed into the read itself.
                    cancellationToken.ThrowIfCancellationRequested();
                    var getResponse = await this.ReadAsync(key, LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?), cancellationToken).ConfigureAwait(false);
                    switch (getResponse.ErrorCode)
                    {
                        case ErrorCode.Success:
                            var enc = System.Text.Encoding.ASCII;
                            var cname = enc.GetString(getResponse.ObjectData);
                            appNames.Add(cname);
                            break;
                        case ErrorCode.ObjectNotFound:
                            // Transient - current entries will not appear again, and they are not guaranteed to be
                            // sorted by id anyway
                            break;
                        default:
                            throw AldatorException.GetException("read appname string",
                                (int)getResponse.ErrorCode, "appname key");
                    }
                }

                return appNames;
            }
            throw AldatorException.GetException("read application names",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Blocking counterpart of GetAppNamesAsync.
        /// </summary>
        public IReadOnlyList<string> GetAppNames(CancellationToken cancellationToken)
        {
            var response = this.InvokeInternal(InvokeOperation.Query,
                SystemAppIds.AppNames, ObjectKey.NullKey, null, InvokeParamHolder.None, 0, 0, 0, TimeSpan.Zero);
            if (response.ErrorCode == ErrorCode.Success)
            {
                var results = new ObjectKeyCollection(response.ResultData, true);
                var appNames = new List<string>(results.Count);
                foreach (var key in results)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var getResponse = this.Read(key, LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?), cancellationToken);
                    switch (getResponse.ErrorCode)
                    {
                        case ErrorCode.Success:
                            var enc = System.Text.Encoding.ASCII;
                            var cname = enc.GetString(getResponse.ObjectData);
                            appNames.Add(cname);
                            break;
                        case ErrorCode.ObjectNotFound:
                            // Transient - current entries will not appear again, and they are not guaranteed to be
                            // sorted by id anyway
                            break;
                        default:
                            throw AldatorException.GetException("read appname string",
                                (int)getResponse.ErrorCode, "appname key");
                    }
                }

                return appNames;
            }
            throw AldatorException.GetException("read application names",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Reports the outcome of an invoke event back to the grid. First any error text in the
        /// context is merged into its exceptions object, then a CompleteInvoke request with the
        /// success and failure counts is sent. One 30-second token bounds both steps.
        /// </summary>
        public CompleteInvokeResponse CompleteInvoke(InvokeEventContext invokeEventContext, int successCount, int failCount)
        {
            // 30000 ms; if it elapses during UpdateInvokeError, AddOrMerge throws
            // OperationCanceledException and no completion is sent.
            var cancellationTokenSource = new CancellationTokenSource(30000);

            if (invokeEventContext.ErrorData != null && invokeEventContext.ErrorData.Length != 0)
            {
                UpdateInvokeError(invokeEventContext, cancellationTokenSource.Token);
            }

            IPAddress preferredHost;
            ObjectKey eventKey;

            // For one-key and post-event invokes the completion is sent key-less to a chosen host:
            // a local client passes IPAddress.None, a remote one the event's source IP. Either
            // differs from IPAddress.Any, so DoRequest tries GetGateway for that address and falls
            // back to a random gateway when it returns null.
            if (invokeEventContext.EventType == EventType.InvokeOneKey
                || invokeEventContext.EventType == EventType.PostEvent)
            {
                preferredHost = IsLocalClient ? IPAddress.None : invokeEventContext.SourceIp;
                eventKey = ObjectKey.NullKey;
            }
            else
            {
                // Other event types route by ResultKey, so the request goes to the gateway chosen
                // for the result object and the host argument is ignored.
                preferredHost = IPAddress.Any;
                eventKey = invokeEventContext.ResultKey;
            }

            var response = DoRequest(eventKey, preferredHost, stream =>
            {
                CompleteInvokeRequest.WriteToStream(stream, invokeEventContext, successCount, failCount, IsLocalClient);
                return CompleteInvokeResponse.ReadResponse(stream, invokeEventContext);
            }, cancellationTokenSource.Token);
            cancellationTokenSource.Dispose();
            return (CompleteInvokeResponse)response;
        }

        /// <summary>
        /// Creates the object at key from objBytes or, if it already exists, locks it, combines its
        /// bytes with mergeFunc and writes the result back while unlocking. The loop runs until one
        /// of those writes succeeds or ct is cancelled, which throws OperationCanceledException.
        /// Races are retried: an object that vanished goes back to create, a lock held elsewhere
        /// waits 1 ms, and a failed merged write starts over.
        /// </summary>
        internal void AddOrMerge(ObjectKey key, byte[] objBytes, Func<byte[], byte[]> mergeFunc, TimeSpan objTimeout, CancellationToken ct = default(CancellationToken))
        {
            while (!ct.IsCancellationRequested)
            {
                // Rebuilt each pass with the same values; NotRemovable priority and the absolute
                // objTimeout apply to the create and to the merged update alike.
                var createPolicy = new CreatePolicyBuilder()
                {
                    Timeout = objTimeout,
                    TimeoutType = TimeoutType.Absolute,
                    GeoServerPullPolicy = GeoServerPullPolicy.Disabled,
                    GeoServerPushPolicy = GeoServerPushPolicy.Disabled,
                    PreemptionPriority = PreemptionPriority.NotRemovable
                }.Build();

                // ObjMustNotExist means only one concurrent caller's create can succeed; the
                // others fall through to read-and-lock and merge.
                var createResponse = Put(key, VersionToken.Empty, LockToken.Empty, new MemoryStream(objBytes),
                    null, null, PutFlags.ObjMustNotExist, createPolicy);
                if (createResponse.ErrorCode == ErrorCode.Success)
                {
                    _logger.LogTrace("Successfully created result obj after evals.");
                    return;
                }
                else if (createResponse.ErrorCode == ErrorCode.ObjectAlreadyExists)
                {
                    _logger.LogTrace("Result obj already exists after evals, attempting read-and-lock.");
                    // ReadAndLock returns the current bytes together with a lock token, and the
                    // merged write below is made under that token.
                    var getResponse = Read(key, LockToken.Empty, VersionToken.Empty, ReadFlags.ReadAndLock, null, default(ObjectKey?), ct);
                    if (getResponse.ErrorCode == ErrorCode.ObjectNotFound)
                    {
                        _logger.LogTrace("Read-and-lock after eval failed. Retrying create.");
                    }
                    else if (getResponse.ErrorCode == ErrorCode.ObjectLocked)
                    {
                        _logger.LogTrace("Result object locked by another caller after eval. Sleep then retry create.");
                        // 1 ms back-off, then the next pass starts again from the create attempt.
                        Thread.Sleep(1);
                    }
                    else if (getResponse.ErrorCode == ErrorCode.Success)
                    {
                        _logger.LogTrace("Successfully read and locked the object after evals.");
                        byte[] mergedObj = null;
                        // If mergeFunc throws, the lock just taken is released before the
                        // exception propagates, so the object is not left locked.
                        try
                        {
                            // mergeFunc receives the stored bytes and its result replaces them;
                            // with UpdateInvokeError, stored "a" and new "b" become "a\nb".
                            mergedObj = mergeFunc(getResponse.ObjectData);
                        }
                        catch
                        {
                            // Release from merge callback thrown exception.
                            ReleaseLock(key, getResponse.LockToken);
                            throw;
                        }

                        // Note that we implicitly unlock here.
                        var flags = PutFlags.ObjMustExist | PutFlags.UpdateLockedObj | PutFlags.UnlockOnUpdate;
                        // Writes under the held lock token and releases the lock in the same
                        // request; if the write fails, the next pass starts again from the create
                        // attempt.
                        var updateResponse = Put(key, VersionToken.Empty, getResponse.LockToken,
                            new MemoryStream(mergedObj), null, null, flags, createPolicy);
                        if (updateResponse.ErrorCode == ErrorCode.Success)
                        {
                            _logger.LogTrace("Successfully merged and updated/unlock result object after evals.");
                            return;
                        }
                        _logger.LogTrace("Failed to update merged result object after evals. Error code: {ErrorCode}", updateResponse.ErrorCode);
                    }
                    else
                    {
                        _logger.LogTrace("Unexpected error code when creating result object after evals: {ErrorCode}", createResponse.ErrorCode);
                    }
                }
            }
            // Reached only when the loop ends because ct was cancelled; with the default token the
            // method leaves only through a successful write or an exception.
            throw new OperationCanceledException("Timeout while attempting to update add/merge object");
        }

        /// <summary>
        /// Merges the object at key2 into key1. key2 is read and locked first, retried until
        /// Success or cancellation; then key1 is either created as a copy of key2's bytes or locked
        /// and replaced with mergeFunc of key1's and key2's bytes. Once key2's lock is taken, the
        /// finally block releases it on every exit, including returns and exceptions.
        /// </summary>
        internal void Merge(ObjectKey key1, ObjectKey key2, Func<byte[], byte[], byte[]> mergeFunc, TimeSpan objTimeout, CancellationToken ct = default(CancellationToken))
        {
            ReadResponse result1 = null;
            ReadResponse result2 = null;
            try
            {
                var createPolicy = new CreatePolicyBuilder()
                {
                    Timeout = objTimeout,
                    TimeoutType = TimeoutType.Absolute,
                    GeoServerPullPolicy = GeoServerPullPolicy.Disabled,
                    GeoServerPushPolicy = GeoServerPushPolicy.Disabled,
                    PreemptionPriority = PreemptionPriority.NotRemovable
                }.Build();

                // Retries on any code other than Success, ObjectNotFound and ObjectLocked
                // included, with no delay between reads; only cancellation ends a run of failures.
                do
                {
                    result2 = Read(key2, LockToken.Empty, VersionToken.Empty, ReadFlags.ReadAndLock, null, default(ObjectKey?), ct);
                    _logger.LogTrace("Merge event completed read of Key2 with result: {ErrorCode}, lock {LockToken}", result2.ErrorCode, (uint)result2.LockToken);
                }
                while (result2.ErrorCode != ErrorCode.Success && !ct.IsCancellationRequested);
                // Throws if cancelled even when the last read succeeded; in that case the finally
                // block still releases the key2 lock.
                ct.ThrowIfCancellationRequested();

                while (!ct.IsCancellationRequested)
                {
                    // A missing key1 simply gets key2's bytes, so mergeFunc is not called when
                    // there is nothing to merge with.
                    var createResp = Put(key1, VersionToken.Empty, LockToken.Empty,
                    new MemoryStream(result2.ObjectData), null, null, PutFlags.ObjMustNotExist, createPolicy);
                    if (createResp.ErrorCode == ErrorCode.Success)
                    {
                        _logger.LogTrace("Key1 did not yet exist during merge. Created successfully.");
                        return;
                    }
                    else if (createResp.ErrorCode == ErrorCode.ObjectAlreadyExists)
                    {
                        _logger.LogTrace("Key1 already exists for merge. Attempt read-and-lock.");
                        result1 = Read(key1, LockToken.Empty, VersionToken.Empty, ReadFlags.ReadAndLock, null, default(ObjectKey?), ct);
                        if (result1.ErrorCode == ErrorCode.ObjectNotFound)
                        {
                            _logger.LogTrace("Unable to read Key1. Possible race.");
                        }
                        else if (result1.ErrorCode == ErrorCode.ObjectLocked)
                        {
                            _logger.LogTrace("Key1 already locked by another client. Retrying.");
                            // Waits 1 ms, then retries from the create attempt.
                            Thread.Sleep(1);
                        }
                        else
                        {
                            _logger.LogTrace("Successfully read and locked Key1 for merge. Code {ErrorCode}, lock {LockToken}", result1.ErrorCode, (uint)result1.LockToken);
                            byte[] mergedObj = null;
                            try
                            {
                                // Argument order is key1's stored bytes first, key2's second.
                                mergedObj = mergeFunc(result1.ObjectData, result2.ObjectData);
                            }
                            catch
                            {
                                _logger.LogTrace("Merge callback failed, releasing lock.");

                                ReleaseLock(key1, result1.LockToken);
                                // Allow higher-level handler to deal with exception. ReadMergeCallback eventhandler code will release lock on key2.
                                throw;
                            }

                            // Note that we implicitly unlock key1 here.
                            _logger.LogTrace("Update and unlock merged Key1 and Key2 objects.");
                            var flags = PutFlags.ObjMustExist | PutFlags.UpdateLockedObj | PutFlags.UnlockOnUpdate;
                            // Writes under key1's lock and unlocks it in the same request; key2
                            // stays locked until the finally block.
                            var updateResult1 = Put(key1, VersionToken.Empty, result1.LockToken,
                                new MemoryStream(mergedObj), null, null, flags, createPolicy);

                            if (updateResult1.ErrorCode == ErrorCode.Success)
                            {
                                _logger.LogTrace("Key1 updated successfully with merged results.");
                                return;
                            }
                            _logger.LogTrace("Key1 update failed: {ErrorCode}. Retrying.", updateResult1.ErrorCode);
                            continue;
                        }
                    }
                    else
                    {
                        _logger.LogTrace("Unexpected result in merge while attempting to create Key1 result object: {ErrorCode}", createResp.ErrorCode);
                    }
                }
                // The loop ends without returning only when ct is cancelled, so this throws
                // whenever it is reached.
                ct.ThrowIfCancellationRequested();
            }
            finally
            {
                //unlock key2 (ec is success for key2)
                if (result2 != null && result2.ErrorCode == ErrorCode.Success)
                {
                    // Only a successful key2 read holds a lock, so other result codes release
                    // nothing; an exception thrown here would replace one already propagating.
                    ReleaseLock(key2, result2.LockToken);
                }
            }
        }

        /// <summary>
        /// Appends this event's error text to the exceptions object through AddOrMerge, within the
        /// context's timeout. The first error creates the object with ErrorData as is; later ones
        /// are joined with a newline, e.g. stored "e1" (2 bytes) plus ErrorData "e2" gives the 5
        /// bytes "e1\ne2".
        /// </summary>
        public void UpdateInvokeError(InvokeEventContext invokeEventContext, CancellationToken cancellationToken = default(CancellationToken))
        {
            AddOrMerge(invokeEventContext.ExceptionsKey, invokeEventContext.ErrorData, exisingObjBytes =>
                {
                    // One extra byte for the separator: existing length plus new length plus 1.
                    var combinedBytes = new byte[exisingObjBytes.Length + invokeEventContext.ErrorData.Length + 1];
                    Buffer.BlockCopy(exisingObjBytes, 0, combinedBytes, 0, exisingObjBytes.Length);
                    combinedBytes[exisingObjBytes.Length] = (byte)'\n'; // error string separator
                    Buffer.BlockCopy(invokeEventContext.ErrorData, 0, combinedBytes, exisingObjBytes.Length + 1, invokeEventContext.ErrorData.Length);
                    return combinedBytes; // concatenate errors and return combined exception obj to put() 
                }, invokeEventContext.Timeout, cancellationToken);
        }

        /// <summary>
        /// Runs an invoke against a single object with operation SMI and splits the reply: the
        /// first InvokeReply.Size bytes are the reply header, and anything after them is the result
        /// object. ResultData of InvokeReply.Size + 10 bytes yields a 10-byte result; exactly
        /// InvokeReply.Size bytes yields null.
        /// </summary>
        public (InvokeReply, byte[]) SingleObjectInvoke(
            ObjectKey key, byte[] paramObj, TimeSpan timeout, uint ig, ulong invokeOp, ulong mergeOp)
        {
            if (key.IsNullKey)
            {
                throw new ArgumentException("key is empty", "key");
            }

            var invokeParam = paramObj == null ? InvokeParamHolder.None :
                InvokeParamHolder.Create(paramObj, 0, paramObj.Length);

            var response = InvokeInternal(InvokeOperation.SMI, key.AppId, key,
                null, invokeParam, invokeOp, mergeOp, ig, timeout);

            if (response.ErrorCode == ErrorCode.Success)
            {
                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.Reserved != (int)InvokeContext.InvokeOp.SimpleInvoke)
                    throw new ProtocolViolationException("Unexpected invoke operation type in reply from SMI event.");

                byte[] resultObj = null;
                if (response.ResultData.Length > InvokeReply.Size)
                {
                    resultObj = new byte[response.ResultData.Length - InvokeReply.Size];
                    Buffer.BlockCopy(response.ResultData, InvokeReply.Size, resultObj, 0, resultObj.Length);
                }

                return (invokeResponse, resultObj);
            }

            throw AldatorException.GetException("single object invoke",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Async twin of SingleObjectInvoke with the same reply split.
        /// </summary>
        public async Task<(InvokeReply, byte[])> SingleObjectInvokeAsync(
            ObjectKey key, byte[] paramObj, TimeSpan timeout, uint ig, ulong invokeOp, ulong mergeOp)
        {
            if (key.IsNullKey)
            {
                throw new ArgumentException("key is empty", "key");
            }

            var invokeParam = paramObj == null ? InvokeParamHolder.None :
                InvokeParamHolder.Create(paramObj, 0, paramObj.Length);

            var response = await InvokeInternalAsync(InvokeOperation.SMI, key.AppId, key,
                null, invokeParam, invokeOp, mergeOp, ig, timeout).ConfigureAwait(false);

            if (response.ErrorCode == ErrorCode.Success)
            {
                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.Reserved != (int)InvokeContext.InvokeOp.SimpleInvoke)
                    throw new ProtocolViolationException("Unexpected invoke operation type in reply from SMI event.");

                byte[] resultObj = null;
                if (response.ResultData.Length > InvokeReply.Size)
                {
                    resultObj = new byte[response.ResultData.Length - InvokeReply.Size];
                    Buffer.BlockCopy(response.ResultData, InvokeReply.Size, resultObj, 0, resultObj.Length);
                }

                return (invokeResponse, resultObj);
            }

            throw AldatorException.GetException("single object invoke",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Runs a PMI invoke across an app, key-less and optionally narrowed by querySpec, and
        /// expects a BulkInvoke reply. The result comes inline after the reply header or, when
        /// nothing is inline and ResultsKey is set, from a grid object that is read and then
        /// removed; with neither, the result is null.
        /// </summary>
        public (InvokeReply, byte[]) Invoke(uint appId, byte[] paramObj,
            TimeSpan timeout, uint ig, ulong invokeOp, ulong mergeOp, IStreamable querySpec)
        {
            var invokeParam = paramObj == null ? InvokeParamHolder.None :
                InvokeParamHolder.Create(paramObj, 0, paramObj.Length);

            var response = InvokeInternal(InvokeOperation.PMI,
                appId, ObjectKey.NullKey, querySpec, invokeParam, invokeOp, mergeOp, ig, timeout);

            if (response.ErrorCode == ErrorCode.Success)
            {
                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.Reserved != (int)InvokeContext.InvokeOp.BulkInvoke)
                    throw new ProtocolViolationException("Unexpected invoke operation type in reply from PMI event.");

                byte[] resultObj = null;
                if (response.ResultData.Length > InvokeReply.Size)
                {
                    resultObj = new byte[response.ResultData.Length - InvokeReply.Size];
                    Buffer.BlockCopy(response.ResultData, InvokeReply.Size, resultObj, 0, resultObj.Length);
                }
                else if (!invokeResponse.ResultsKey.IsNullKey)
                {
                    // The stored result is read first and removed right after, once its bytes are
                    // in resultObj.
                    resultObj = Read(invokeResponse.ResultsKey,
                        LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?)).ObjectData;
                    Remove(invokeResponse.ResultsKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None);
                }

                return (invokeResponse, resultObj);
            }

            throw AldatorException.GetException("invoke",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Async twin of Invoke with the same inline-or-stored result rule.
        /// </summary>
        public async Task<(InvokeReply, byte[])> InvokeAsync(uint appId, byte[] paramObj,
            TimeSpan timeout, uint ig, ulong invokeOp, ulong mergeOp, IStreamable querySpec)
        {
            var invokeParam = paramObj == null ? InvokeParamHolder.None :
                InvokeParamHolder.Create(paramObj, 0, paramObj.Length);

            var response = await InvokeInternalAsync(InvokeOperation.PMI,
                appId, ObjectKey.NullKey, querySpec, invokeParam, invokeOp, mergeOp, ig, timeout).ConfigureAwait(false);

            if (response.ErrorCode == ErrorCode.Success)
            {
                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.Reserved != (int)InvokeContext.InvokeOp.BulkInvoke)
                    throw new ProtocolViolationException("Unexpected invoke operation type in reply from PMI event.");

                byte[] resultObj = null;
                if (response.ResultData.Length > InvokeReply.Size)
                {
                    resultObj = new byte[response.ResultData.Length - InvokeReply.Size];
                    Buffer.BlockCopy(response.ResultData, InvokeReply.Size, resultObj, 0, resultObj.Length);
                }
                else if (!invokeResponse.ResultsKey.IsNullKey)
                {
                    var getResponse = await ReadAsync(invokeResponse.ResultsKey,
                        LockToken.Empty, VersionToken.Empty, ReadFlags.None, null, default(ObjectKey?)).ConfigureAwait(false);
                    resultObj = getResponse.ObjectData;
                    await RemoveAsync(invokeResponse.ResultsKey,
                        VersionToken.Empty, LockToken.Empty, RemoveFlags.None).ConfigureAwait(false);
                }

                return (invokeResponse, resultObj);
            }

            throw AldatorException.GetException("invoke",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Same flow as Invoke but on the internal system app with no query spec, so the work is
        /// chosen only through ig, invokeOp and mergeOp.
        /// </summary>
        public (InvokeReply, byte[]) InvokeOnce(uint ig,
            byte[] paramObj, TimeSpan timeout, ulong invokeOp, ulong mergeOp)
        {
            var invokeParam = paramObj == null ? InvokeParamHolder.None :
                InvokeParamHolder.Create(paramObj, 0, paramObj.Length);

            var response = InvokeInternal(InvokeOperation.PMI, SystemAppIds.Internal,
                ObjectKey.NullKey, null, invokeParam, invokeOp, mergeOp, ig, timeout);

            if (response.ErrorCode == ErrorCode.Success)
            {
                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.Reserved != (int)InvokeContext.InvokeOp.BulkInvoke)
                    throw new ProtocolViolationException("Unexpected invoke operation type in reply from PMI event.");

                byte[] resultObj = null;
                if (response.ResultData.Length > InvokeReply.Size)
                {
                    resultObj = new byte[response.ResultData.Length - InvokeReply.Size];
                    Buffer.BlockCopy(response.ResultData, InvokeReply.Size, resultObj, 0, resultObj.Length);
                }
                else if (!invokeResponse.ResultsKey.IsNullKey)
                {
                    resultObj = Read(invokeResponse.ResultsKey,
                        LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?)).ObjectData;
                    Remove(invokeResponse.ResultsKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None);
                }

                return (invokeResponse, resultObj);
            }

            throw AldatorException.GetException("InvokeOnce",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Collects per-app statistics. A GetNamespaceInfo invoke leaves its results in a grid
        /// object named by ResultsKey, which is read, removed, split into fixed-size
        /// AppCountDescriptor records and filtered. Each kept entry then gets its registered name
        /// looked up.
        /// </summary>
        public IReadOnlyList<CacheInfo> GetCacheInfo(CancellationToken cancellationToken)
        {
            var response = this.InvokeInternal(InvokeOperation.GetNamespaceInfo, SystemAppIds.Internal,
                ObjectKey.NullKey, null, InvokeParamHolder.None, NamespaceInfo.InvokeOp, NamespaceInfo.MergeOp, 0, TimeSpan.Zero);

            if (response.ErrorCode == ErrorCode.Success)
            {
                // The reply must be the header alone, because this operation's results are read
                // only through ResultsKey.
                if (response.ResultData.Length != InvokeReply.Size)
                    throw new ProtocolViolationException("Unexpected result length returned from GetCacheInfo InvokeOnce operation.");

                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                // No result object means no statistics, returned as an empty list rather than an
                // error.
                if (invokeResponse.ResultsKey.IsNullKey)
                {
                    return new List<CacheInfo>();
                }

                var readResp = this.Read(invokeResponse.ResultsKey,
                        LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?));

                if (readResp.ErrorCode != ErrorCode.Success)
                    throw AldatorException.GetException("read application names",
                        (int)readResp.ErrorCode, "invoke result key");

                // Removed as soon as it has been read; the bytes are already held in readResp.
                this.Remove(invokeResponse.ResultsKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None, default(CancellationToken));


                if (readResp.DataLength == 0)
                {
                    return new List<CacheInfo>();
                }

                // The payload must be whole records: 3 × AppCountDescriptor.Size bytes gives 3
                // descriptors, while one byte more is rejected.
                if (readResp.DataLength % AppCountDescriptor.Size != 0)
                    throw new ProtocolViolationException("Unexpected size for cache info response.");

                var resultCount = (int)readResp.DataLength / AppCountDescriptor.Size;
                var ret = new List<CacheInfo>(resultCount);
                for (int cpos = 0; cpos < readResp.DataLength; cpos += AppCountDescriptor.Size)
                {
                    var descriptor = AppCountDescriptor.Deserialize(readResp.ObjectData, cpos);
                    // Keeps ids up to SystemAppIds.Max except GridLogLevel; every other record is
                    // dropped.
                    if (descriptor.Appid <= SystemAppIds.Max && descriptor.Appid != SystemAppIds.GridLogLevel)
                    {
                        var item = new CacheInfo
                        {
                            Id = descriptor.Appid,
                            Name = null,
                            Count = descriptor.Count,
                            MinSize = descriptor.Min,
                            MaxSize = descriptor.Max,
                            Size = (long)descriptor.Bytes,
                            QueryCount = descriptor.QueryCount,
                        };
                        ret.Add(item);
                    }
                }

                // Loop for reading each app name from grid. Matching entries in sorted order and filling them in could be done, but likely
                // there are a very small number of cache instances.
                cancellationToken.ThrowIfCancellationRequested();
                // Names are filled in afterwards; when a name object is missing, the entry stays
                // in the list with Name null.
                foreach (var item in ret)
                {
                    var key = ObjectKey.ObjectKeyForAppNameRegistration(item.Id);
                    var getResponse = this.Read(key, LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?), cancellationToken);
                    switch (getResponse.ErrorCode)
                    {
                        case ErrorCode.Success:
                            var enc = System.Text.Encoding.ASCII;
                            var cname = enc.GetString(getResponse.ObjectData);
                            item.Name = cname;
                            break;
                        case ErrorCode.ObjectNotFound:
                            // Transient - current entries will not appear again, and they are not guaranteed to be
                            // sorted by id anyway
                            break;
                        default:
                            throw AldatorException.GetException("read cache name",
                                (int)getResponse.ErrorCode, "appname key");
                    }
                }

                return ret;
            }

            throw AldatorException.GetException("read application names",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Async twin of GetCacheInfo with the same checks and filtering.
        /// </summary>
        public async Task<IReadOnlyList<CacheInfo>> GetCacheInfoAsync(CancellationToken cancellationToken)
        {
            var response = await this.InvokeInternalAsync(InvokeOperation.GetNamespaceInfo, SystemAppIds.Internal,
                ObjectKey.NullKey, null, InvokeParamHolder.None, NamespaceInfo.InvokeOp, NamespaceInfo.MergeOp, 0, TimeSpan.Zero).ConfigureAwait(false);

            if (response.ErrorCode == ErrorCode.Success)
            {
                if (response.ResultData.Length != InvokeReply.Size)
                    throw new ProtocolViolationException("Unexpected result length returned from GetCacheInfo InvokeOnce operation.");

                var invokeResponse = InvokeReply.Deserialize(response.ResultData);
                if (invokeResponse.ResultsKey.IsNullKey)
                {
                    return new List<CacheInfo>();
                }

                var readResp = await this.ReadAsync(invokeResponse.ResultsKey,
                        LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?)).ConfigureAwait(false);

                if (readResp.ErrorCode != ErrorCode.Success)
                    throw AldatorException.GetException("read application names",
                        (int)readResp.ErrorCode, "invoke result key");

                await this.RemoveAsync(invokeResponse.ResultsKey,
                    VersionToken.Empty, LockToken.Empty, RemoveFlags.None).ConfigureAwait(false);


                if (readResp.DataLength == 0)
                {
                    return new List<CacheInfo>();
                }

                if (readResp.DataLength % AppCountDescriptor.Size != 0)
                    throw new ProtocolViolationException("Unexpected size for cache info response.");

                var resultCount = (int)readResp.DataLength / AppCountDescriptor.Size;
                var ret = new List<CacheInfo>(resultCount);
                for (int cpos = 0; cpos < readResp.DataLength; cpos += AppCountDescriptor.Size)
                {
                    var descriptor = AppCountDescriptor.Deserialize(readResp.ObjectData, cpos);
                    if (descriptor.Appid <= SystemAppIds.Max && descriptor.Appid != SystemAppIds.GridLogLevel)
                    {
                        var item = new CacheInfo
                        {
                            Id = descriptor.Appid,
                            Name = null,
                            Count = descriptor.Count,
                            MinSize = descriptor.Min,
                            MaxSize = descriptor.Max,
                            Size = (long)descriptor.Bytes,
                            QueryCount = descriptor.QueryCount,
                        };
                        ret.Add(item);
                    }
                }

                // Loop for reading each app name from grid. Matching entries in sorted order and filling them in could be done, but likely
                // there are a very small number of cache instances.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var item in ret)
                {
                    var key = ObjectKey.ObjectKeyForAppNameRegistration(item.Id);
                    var getResponse = await this.ReadAsync(key, LockToken.Empty, VersionToken.Empty, 0, null, default(ObjectKey?), cancellationToken).ConfigureAwait(false);
                    switch (getResponse.ErrorCode)
                    {
                        case ErrorCode.Success:
                            var enc = System.Text.Encoding.ASCII;
                            var cname = enc.GetString(getResponse.ObjectData);
                            item.Name = cname;
                            break;
                        case ErrorCode.ObjectNotFound:
                            // Transient - current entries will not appear again, and they are not guaranteed to be
                            // sorted by id anyway
                            break;
                        default:
                            throw AldatorException.GetException("read cache name",
                                (int)getResponse.ErrorCode, "appname key");
                    }
                }

                return ret;
            }

            throw AldatorException.GetException("read application names",
                (int)response.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Sets which remote stores an app may use. The descriptor is written to the grid first and
        /// cached in _remoteStoreRegistrations only after that write succeeds, so a rejected list,
        /// such as one naming the local store, is not replayed on re-registration.
        /// </summary>
        public void SetRemoteStoreAccess(uint appId, IList<string> remoteStoreNames)
        {
            if (remoteStoreNames == null)
                throw new ArgumentNullException("remoteStoreNames");
            var descriptor = RemoteStoresDescriptor.FromStringList(remoteStoreNames);
            SetRemoteStoreAccess(appId, descriptor);
            _remoteStoreRegistrationGuard.Wait();
            try
            {
                _remoteStoreRegistrations[appId] = descriptor;
            }
            finally
            {
                _remoteStoreRegistrationGuard.Release();
            }
        }

        /// <summary>
        /// Create-or-update of the app's info object. A create with ObjMustNotExist is tried first;
        /// if the object exists it is read and locked, the stored Reserved and QueryCount fields
        /// are copied into the new descriptor, and the result is written back under the lock and
        /// unlocked in the same request.
        /// </summary>
        private void SetRemoteStoreAccess(uint appId, RemoteStoresDescriptor descriptor)
        {
            var key = ObjectKey.ObjectKeyForAppInfoRegistration(appId);
            var descBytes = RemoteStoresDescriptor.Serialize(descriptor);
            var putResponse = Put(key, VersionToken.Empty, LockToken.Empty, new MemoryStream(descBytes),
                null, null, PutFlags.ObjMustNotExist, AppInfoObjectPolicy);
            if (putResponse.ErrorCode == ErrorCode.ObjectAlreadyExists)
            {
                ReadResponse readResponse;
                var lockRetries = 0;
                do
                {
                    // ObjectLocked is the only code that retries; any other code leaves the loop
                    // and is checked below.
                    readResponse = Read(key, LockToken.Empty, VersionToken.Empty, ReadFlags.ReadAndLock);
                    if (readResponse.ErrorCode != ErrorCode.ObjectLocked)
                    {
                        break;
                    }
                    Thread.Sleep(_setRemStoreLockRetryDelayMs);
                    // Trace: the 100th ObjectLocked answer sleeps, raises lockRetries to 100 and
                    // throws, so at most 100 locked reads are made.
                    if (++lockRetries >= _setRemStoreMaxLockRetries)
                        throw new ObjectLockedException("acquire lock for remote store access update", string.Empty);
                }
                while (true);
                if (readResponse.ErrorCode != ErrorCode.Success)
                    throw AldatorException.GetException("read remote store access",
                        (int)readResponse.ErrorCode, string.Empty);

                var oldDesc = RemoteStoresDescriptor.Deserialize(readResponse.ObjectData);
                // Only the remote store list comes from the caller; these two fields come from the
                // stored copy. The passed descriptor is changed in place, so a cached one from
                // _remoteStoreRegistrations keeps these values afterwards.
                descriptor.Reserved = oldDesc.Reserved; //byte to be used for flags, preserving
                descriptor.QueryCount = oldDesc.QueryCount;
                descBytes = RemoteStoresDescriptor.Serialize(descriptor);
                putResponse = Put(key, VersionToken.Empty, readResponse.LockToken, new MemoryStream(descBytes),
                null, null, PutFlags.ObjMustExist | PutFlags.UpdateLockedObj | PutFlags.UnlockOnUpdate, AppInfoObjectPolicy);
            }

            // OperationFailed from either put is reported as an argument error about the store
            // list.
            if (putResponse.ErrorCode == ErrorCode.OperationFailed)
                throw new ArgumentException("The list of remote store names cannot contain the name of the local store.",
                    "remoteStoreNames");
            if (putResponse.ErrorCode != ErrorCode.Success)
                throw AldatorException.GetException("set remote store access",
                    (int)putResponse.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Rewrites every cached registration under the guard; the first failing write throws, and
        /// the remaining registrations are not written in that round.
        /// </summary>
        private void ReregisterRemoteStoreAccess()
        {
            _logger.LogWarning(LoggingEvents.ReregisterRemoteStoreAccess, "Reregistering remote store access for store: {ConnString}.", this.GridConnection.ConnectionString);
            _remoteStoreRegistrationGuard.Wait();
            try
            {
                foreach (var regItem in _remoteStoreRegistrations)
                {
                    SetRemoteStoreAccess(regItem.Key, regItem.Value);
                }
            }
            finally
            {
                _remoteStoreRegistrationGuard.Release();
            }
        }

        /// <summary>
        /// Async twin of SetRemoteStoreAccess with the same order: grid write first, cache update
        /// after.
        /// </summary>
        public async Task SetRemoteStoreAccessAsync(uint appId, IList<string> remoteStoreNames)
        {
            if (remoteStoreNames == null)
                throw new ArgumentNullException("remoteStoreNames");
            var descriptor = RemoteStoresDescriptor.FromStringList(remoteStoreNames);
            await SetRemoteStoreAccessAsync(appId, descriptor).ConfigureAwait(false);
            await _remoteStoreRegistrationGuard.WaitAsync().ConfigureAwait(false);
            try
            {
                _remoteStoreRegistrations[appId] = descriptor;
            }
            finally
            {
                _remoteStoreRegistrationGuard.Release();
            }
        }

        /// <summary>
        /// Async twin of the create-or-update step with the same 100-read lock budget.
        /// </summary>
        private async Task SetRemoteStoreAccessAsync(uint appId, RemoteStoresDescriptor descriptor)
        {
            var key = ObjectKey.ObjectKeyForAppInfoRegistration(appId);
            var descBytes = RemoteStoresDescriptor.Serialize(descriptor);
            var putResponse = await PutAsync(key, VersionToken.Empty, LockToken.Empty, new MemoryStream(descBytes),
                null, null, PutFlags.ObjMustNotExist, AppInfoObjectPolicy).ConfigureAwait(false);
            if (putResponse.ErrorCode == ErrorCode.ObjectAlreadyExists)
            {
                ReadResponse readResponse;
                var lockRetries = 0;
                do
                {
                    readResponse = await ReadAsync(key, LockToken.Empty, VersionToken.Empty, ReadFlags.ReadAndLock).ConfigureAwait(false);
                    if (readResponse.ErrorCode != ErrorCode.ObjectLocked)
                    {
                        break;
                    }
                    // Task.Delay gets no token here, so the 10 ms waits cannot be cancelled.
                    await Task.Delay(_setRemStoreLockRetryDelayMs).ConfigureAwait(false);
                    if (++lockRetries >= _setRemStoreMaxLockRetries)
                        throw new ObjectLockedException("acquire lock for remote store access update", string.Empty);
                }
                while (true);
                if (readResponse.ErrorCode != ErrorCode.Success)
                    throw AldatorException.GetException("read remote store access",
                        (int)readResponse.ErrorCode, string.Empty);


                var oldDesc = RemoteStoresDescriptor.Deserialize(readResponse.ObjectData);
                descriptor.Reserved = oldDesc.Reserved; //byte to be used for flags, preserving
                descriptor.QueryCount = oldDesc.QueryCount;
                descBytes = RemoteStoresDescriptor.Serialize(descriptor);
                putResponse = await PutAsync(key, VersionToken.Empty, readResponse.LockToken, new MemoryStream(descBytes),
                null, null, PutFlags.ObjMustExist | PutFlags.UpdateLockedObj | PutFlags.UnlockOnUpdate, AppInfoObjectPolicy).ConfigureAwait(false);
            }

            if (putResponse.ErrorCode == ErrorCode.OperationFailed)
                throw new ArgumentException("The list of remote store names cannot contain the name of the local store.",
                    "remoteStoreNames");
            if (putResponse.ErrorCode != ErrorCode.Success)
                throw AldatorException.GetException("set remote store access",
                    (int)putResponse.ErrorCode, string.Empty);
        }

        /// <summary>
        /// Async twin of ReregisterRemoteStoreAccess, holding the guard across each awaited write.
        /// </summary>
        private async Task ReregisterRemoteStoreAccessAsync()
        {
            _logger.LogWarning(LoggingEvents.ReregisterRemoteStoreAccessAsync, "Reregistering remote store access for store: {ConnString}.", this.GridConnection.ConnectionString);
            await _remoteStoreRegistrationGuard.WaitAsync().ConfigureAwait(false);
            try
            {
                foreach (var regItem in _remoteStoreRegistrations)
                {
                    await SetRemoteStoreAccessAsync(regItem.Key, regItem.Value).ConfigureAwait(false);
                }
            }
            finally
            {
                _remoteStoreRegistrationGuard.Release();
            }
        }

        /// <summary>
        /// Reads digital twin statistics for an app from the local node, or returns NotReady when
        /// there is no local gateway. It walks the partition map and reads through flagged
        /// partitions in order: OperationFailed moves on to the next one, Success returns that
        /// partition's object count and byte total, and any other code is returned with zero
        /// counts. If no flagged partition answers, OperationFailed is returned.
        /// </summary>
        public (ErrorCode errorCode, uint objectCount, ulong totalBytes) ReadLocalDigitalTwinStats(string appName)
        {
            // The app is given by name, so its id is derived with RegionMapper.AppNameToAppId
            // rather than read from the grid.
            uint appId = RegionMapper.AppNameToAppId(appName);

            // Get the local gateway. If found, it will supply a valid partition
            // table that we'll use for the master link.
            var gw = _gateways.GetLocalGateway();
            if (gw == null)
                return (ErrorCode.NotReady, 0, 0);

            // Save the local master link
            var partMap = gw.PartitionMap;

            // Try to retrieve digital twin stats from each of the first 1024 master
            // nodes. These will be aggregated in the reply to give us the stats
            // for each node in the grid.
            for (int pid = 0; pid < RegionMapper.RegionCount; pid++)
            {
                // Only partitions flagged in the local gateway's map are read; the partition
                // access key built below directs the read at that partition.
                if (partMap[pid])
                {
                    // We have a master access key to read the local cache' stats
                    var rKey = ObjectKey.ObjectKeyForPartitionAccess(appId, (uint)pid);
                    var rResp = Read(rKey,
                        LockToken.Empty, VersionToken.Empty, ReadFlags.ReadDigitalTwinStats, null, default(ObjectKey?));

                    // We ignore master nodes that are bypassed. The server should apply an 
                    // aggregated generation number so eventually getting all might repair the
                    // 'missed' nodes
                    if (rResp.ErrorCode == ErrorCode.OperationFailed)
                        continue;

                    if (rResp.ErrorCode != ErrorCode.Success)
                        return (rResp.ErrorCode, 0, 0);

                    // The reply must be exactly one DigitalTwinStats record before it is
                    // deserialized.
                    if (rResp.ObjectData.Length != DigitalTwinStats.Size)
                        throw new ProtocolViolationException(
                            $"Unexpected digital twin stats size ({rResp.ObjectData.Length} bytes).");

                    var pStats = DigitalTwinStats.Deserialize(rResp.ObjectData);
                    return (rResp.ErrorCode, pStats.ObjectCount, pStats.TotalBytes);
                }
            }

            return (ErrorCode.OperationFailed, 0, 0);
        }

        /// <summary>
        /// Enumerates the keys of an app held on the local node, one partition at a time. Being an
        /// iterator, it runs nothing until enumeration starts: the gateway check, NotReadyException
        /// and partition map refresh happen on the first MoveNext, and each partition is read only
        /// when enumeration reaches it, so a consumer that stops early skips the remaining reads.
        /// </summary>
        public IEnumerable<ObjectKey> ReadLocalKeys(uint appId)
        {
            // Get the local gateway. If found, it will supply a valid partition
            // table that we'll use for the master link.
            var gw = _gateways.GetLocalGateway();
            if (gw == null)
                throw new NotReadyException("Unable to read local keys. The local gateway is not available.");

            // Get a fresh copy of the partition map before we go to all the trouble of enumerating
            // the master partitions
            _gateways.ForceGatewayRetrieval(gw, true);

            // Save the local master link
            var partMap = gw.PartitionMap;

            // Try to retrieve key lists from each of the first 1024 master
            // nodes. These will be aggregated in the reply to give us the stats
            // for each node in the grid.
            for (int pid = 0; pid < RegionMapper.RegionCount; pid++)
            {
                // Unflagged partitions and OperationFailed answers are skipped; any other error
                // throws mid-enumeration, after keys from earlier partitions have already been
                // yielded.
                if (partMap[pid])
                {
                    // We have a master access key to read the local cache' persistent keys
                    var rKey = ObjectKey.ObjectKeyForPartitionAccess(appId, (uint)pid);
                    var rResp = Read(rKey,
                        LockToken.Empty, VersionToken.Empty, ReadFlags.ReadPartitionKeys,
                        null, default(ObjectKey?));

                    // We ignore master nodes that are bypassed. The server should apply an 
                    // aggregated generation number so eventually getting all might repair the
                    // 'missed' nodes
                    if (rResp.ErrorCode == ErrorCode.OperationFailed)
                        continue;

                    if (rResp.ErrorCode != ErrorCode.Success)
                        throw AldatorException.GetException("read local keys",
                            (int)rResp.ErrorCode, string.Empty);

                    // We need at least enough bytes for the key list header
                    if (rResp.ObjectData.Length < 8)
                        throw new ProtocolViolationException(
                            $"Unexpected key list size ({rResp.ObjectData.Length} bytes) in response (not large enough for key list header).");

                    // Create a collection over the key list for easy access
                    var keys = new ObjectKeyCollection(rResp.ObjectData, true);

                    // Return the collection by key
                    foreach (var key in keys)
                        yield return key;
                }
            }
        }

        /// <summary>
        /// Sends a key-less client cache size request to a random gateway and returns Param3 from
        /// the reply.
        /// </summary>
        public async Task<uint> CheckClientCacheAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await this.DoRequestAsync(ObjectKey.NullKey,
                IPAddress.Any, async stream =>
                {
                    await GetClientCacheSizeRequest.WriteToStreamAsync(stream, IsLocalClient, cancellationToken).ConfigureAwait(false);
                    return await GetClientCacheSizeResponse.CheckResponseAsync(stream).ConfigureAwait(false);
                }, cancellationToken).ConfigureAwait(false);

            return ((GetClientCacheSizeResponse)response).Param3;
        }

        /// <summary>
        /// Blocking counterpart of CheckClientCacheAsync.
        /// </summary>
        public uint CheckClientCache(CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = this.DoRequest(ObjectKey.NullKey, IPAddress.Any,
                stream =>
                {
                    GetClientCacheSizeRequest.WriteToStream(stream, IsLocalClient);
                    return GetClientCacheSizeResponse.CheckResponse(stream);
                }, cancellationToken);

            return ((GetClientCacheSizeResponse)response).Param3;
        }
    }
}
