/*
 * Tracks which app and invocation-grid registrations want server events, and keeps event
 * connections to one gateway that stream those events into a callback. The first registration
 * launches RegisterWithServerAsync, which walks the event-handling gateways, gets a server epoch
 * and event cookie, resends every record's start request when the epoch changes, spawns auxiliary
 * handlers, then stays in AsyncHandler. Later registrations wait for the _eventHandlingStarted
 * signal and send their own start request to the current gateway. _registrationGuard serializes
 * the registration dictionary and the start requests, while the main loop writes the shared
 * gateway, epoch and cookie fields.
 */
namespace Aldator.Client.Net
{
    using Config;
    using Microsoft.Extensions.Logging;
    using Net.Messaging;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Trace = Aldator.Client.Trace;

    /// <summary>
    /// One registration. Status is reset to NotHandling when the server epoch changes and set to
    /// Started once the server accepts a start request, which lets start calls skip records already
    /// started.
    /// </summary>
    class RegistrationRecord
    {
        public EventRegistrationType RegistrationType;
        public EventHandlingStatus Status;
        public uint Id;
        /// <summary>
        /// Used only to reissue the app-name registration after an epoch change; a null name skips
        /// that step.
        /// </summary>
        public readonly string Name;

        public RegistrationRecord(EventRegistrationType regType, uint id, string name)
        {
            RegistrationType = regType;
            Id = id;
            Name = name;
            Status = EventHandlingStatus.NotHandling;
        }
    }

    /// <summary>
    /// This class implements event registration for both Aldator.LocalCache.NET and Aldator.Client.NET.
    /// </summary>
    class EventRegistration
    {
        /// <summary>
        /// eventConnectionCount is the number of event connections opened to a gateway: main
        /// handler 0 plus count minus one auxiliary handlers. With zero, RegisterWithServerAsync
        /// only signals completion and nothing is opened.
        /// </summary>
        public EventRegistration(Store store,
            Func<ObjectKey, EventType, InvokeEventContext, GridConnection, Task<AsyncEventDiposition>> asyncEventCallback,
            int eventConnectionCount)
        {
            _store = store;
            _asyncEventCallback = asyncEventCallback;
            _logger = GridConnection.LoggerFactory.CreateLogger<EventRegistration>();
            _eventConnectionCount = eventConnectionCount;
        }

        /// <summary>
        /// The key is the enum name followed by the id, e.g. type AppID and id 7 give "AppID7". A
        /// duplicate key returns at once without waiting. The call that brings the dictionary to
        /// one entry starts the main loop and waits for its signal. Any other call waits for the
        /// signal, then sends its own start request under the guard.
        /// </summary>
        public async Task RegisterForEventsAsync(RegistrationRecord registration)
        {            
            var registrationKey = $"{registration.RegistrationType}{registration.Id}";
            bool startEventHandling = false;
            await _registrationGuard.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_registeredAppIds.ContainsKey(registrationKey))
                {
                    return;
                }

                _registeredAppIds.Add(registrationKey, registration);

                // We're the first registration, so we need to start the event lookup work.
                if (_registeredAppIds.Count == 1)
                {
                    startEventHandling = true;
                }
            }
            finally
            {
                _registrationGuard.Release();
            }

            if (startEventHandling)
            {
                // Not awaited. StartNew with an async lambda returns a Task<Task>, and only the
                // part before the first await runs on the dedicated thread. Callers learn the
                // outcome only through _eventHandlingStarted, which the loop sets on connection,
                // after a failed pass, or with the error on an unexpected failure.
                Task.Factory.StartNew(() => RegisterWithServerAsync(), TaskCreationOptions.LongRunning);

                await _eventHandlingStarted.Task.ConfigureAwait(false);
            }
            else
            {
                // Waits without holding the guard, because the main loop takes the guard while it
                // resends registrations and would otherwise block behind this caller.
                await _eventHandlingStarted.Task.ConfigureAwait(false);

                await _registrationGuard.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Reads the shared gateway, epoch and cookie while holding the guard. A record
                    // the main loop's resend already started is skipped. With no current gateway
                    // nothing is sent, and the record stays NotHandling until records are resent
                    // after an epoch change.
                    await StartEventHandlingAsync(registration, _currentGateway, _serverEpoch, _eventCookie).ConfigureAwait(false);
                }
                catch (Exception ex) when (MessagingHelper.IsConnectivityException(ex))
                {
                    // Ignore. We haven't been able to connect to this gateway. We will retry
                    // when we connect to the gateway.
                }
                finally
                {
                    _registrationGuard.Release();
                }
            }
        }

        /// <summary>
        /// Blocking twin of RegisterForEventsAsync with the same key, first-caller and guard rules.
        /// </summary>
        public void RegisterForEvents(RegistrationRecord registration)
        {
            var registrationKey = $"{registration.RegistrationType}{registration.Id}";
            bool startEventHandling = false;

            _registrationGuard.Wait();
            try
            {
                if (_registeredAppIds.ContainsKey(registrationKey))
                {
                    return;
                }

                _registeredAppIds.Add(registrationKey, registration);

                // We're the first registration, so we need to start the event lookup work.
                if (_registeredAppIds.Count == 1)
                {
                    startEventHandling = true;
                }
            }
            finally
            {
                _registrationGuard.Release();
            }

            if (startEventHandling)
            {
                Task.Factory.StartNew(() => RegisterWithServerAsync(), TaskCreationOptions.LongRunning);

                // Task.Wait wraps an error from the main loop in an AggregateException instead of
                // rethrowing it directly.
                _eventHandlingStarted.Task.Wait();
            }
            else
            {
                _eventHandlingStarted.Task.Wait();
                _registrationGuard.Wait();
                try
                {
                    StartEventHandling(registration, _currentGateway, _serverEpoch, _eventCookie);
                }
                catch (Exception ex) when (MessagingHelper.IsConnectivityException(ex))
                {
                    // Ignore. We haven't been able to connect to this gateway. We will retry
                    // when we connect to the gateway.
                }
                finally
                {
                    _registrationGuard.Release();
                }
            }
        }

        /// <summary>
        /// Removes the record and, if a gateway is connected, asks it to stop that id's events. An
        /// absent key sends nothing. The stop request carries only the id, not the registration
        /// type.
        /// </summary>
        public void StopEventHandling(EventRegistrationType regType, uint id)
        {
            var registrationKey = $"{regType}{id}";
            bool notifyServer = false;

            _registrationGuard.Wait();
            try
            {
                if (_registeredAppIds.Remove(registrationKey))
                {
                    if (_currentGateway != null)
                    {
                        notifyServer = true;
                    }
                }
            }
            finally
            {
                _registrationGuard.Release();
            }

            if(notifyServer)
            {
                // Not awaited, so this returns before the server replies, and an exception stays
                // in the discarded task. The gateway and epoch are read again after the guard is
                // released. If the gateway was cleared in between, the callee's null check makes
                // this a no-op.
                StopAppEventHandlingAsync(id, _currentGateway, _serverEpoch);
            }
        }

        // Main event handling task. RegisterForEvents spawns a task to run this method.
        // Aux tasks are responsible for managing async event handling after the initial
        // registration. Those tasks are spawned by switching active connection.
        async Task RegisterWithServerAsync()
        {
            // With no event connections nothing is opened: waiters are released and registrations
            // are only recorded.
            if (_eventConnectionCount == 0)
            {
                // Still notify RegisterForEvents that we finished the initial setup.
                _eventHandlingStarted.TrySetResult(null);

                return;
            }
            
            // Ends only by throwing. Each pass re-queries the gateways and tries them in order. A
            // connected gateway keeps the loop inside AsyncHandler until that throws, so a pass
            // finishes only when every gateway was rejected or failed.
            while (true)
            {
                foreach (var gw in _store.Gateways.GetEventHandlingGateways())
                {
                    try
                    {
                        // The event connection is disposed when AsyncHandler returns or throws.
                        using (var conn = gw.GetEventConnection())
                        {
                            var stream = await conn.GetStreamAsync().ConfigureAwait(false);

                            // The main connection registers with the auxiliary flag false and zero
                            // epoch and cookie. The reply supplies the epoch and cookie that start
                            // requests and auxiliary handlers must send back.
                            await RegisterEventHandlingRequest.WriteToStreamAsync(
                                stream, _store.IsLocalClient, false, 0, 0, CancellationToken.None).ConfigureAwait(false);

                            var response = await RegisterEventHandlingResponse
                                .ReadResponseAsync(stream).ConfigureAwait(false);

                            if (response.ErrorCode == ErrorCode.WrongClient)
                            {
                                // Clients running less-than-2.1.1 can't handle this server platform.
                                _logger.LogTrace("Host {Host} rejected event registration.", gw.IP.ToString());
                                // A rejecting host is skipped without being marked failed.
                                continue;
                            }

                            // The epoch field starts at 0, so first contact resets records only if
                            // the server reports a nonzero epoch. A reply with the same epoch as
                            // before, e.g. reconnecting after a broken connection, keeps every
                            // record's Started status and sends no start requests.
                            bool resetEventHandling = (response.ServerEpoch != _serverEpoch);
                            _serverEpoch = response.ServerEpoch;
                            _eventCookie = response.EventCookie;

                            if (resetEventHandling)
                            {
                                // Blocking Wait inside an async method. The guard is held across
                                // the awaits below, so registration and stop calls wait until
                                // every record has been resent. _serverEpoch is already updated
                                // here, so a failure part-way is not followed by a reset on
                                // reconnect with the same epoch.
                                _registrationGuard.Wait();
                                try
                                {
                                    foreach (var registrationRecord in _registeredAppIds.Values)
                                    {
                                        registrationRecord.Status = EventHandlingStatus.NotHandling;

                                        await StartEventHandlingAsync(registrationRecord, gw,
                                            response.ServerEpoch, response.EventCookie).ConfigureAwait(false);

                                        // App register requests may be orphaned due to restarting/failing over LSO processes.
                                        // We need to reissue these every time we connect to a primary.
                                        if ((registrationRecord.Id != 0 && registrationRecord.Id != uint.MaxValue)
                                        && registrationRecord.RegistrationType != EventRegistrationType.InvocationGrid
                                        && registrationRecord.Name != null)
                                        {
                                            await _store.RegisterAppNameAsync(registrationRecord.Id,
                                                registrationRecord.Name, CancellationToken.None).ConfigureAwait(false);
                                        }
                                    }
                                }
                                finally
                                {
                                    _registrationGuard.Release();
                                }
                            }

                            // Set only after the resend. Registration calls that see this gateway
                            // pair it with the epoch and cookie stored above.
                            _currentGateway = gw;

                            _logger.LogInformation("Connected to {Host} for event handling.", gw.IP.ToString());

                            // Starts handlers 1 to count minus 1, e.g. a count of 4 gives handlers
                            // 1, 2 and 3 beside main handler 0. They are not awaited and end on
                            // their own when their connection breaks or the epoch no longer
                            // matches.
                            for (int idx = 1; idx < _eventConnectionCount; idx++)
                            {
                                // Copies the loop variable so each lambda keeps its own id rather
                                // than the shared idx, whose final value would be the count.
                                var toCaptureI = idx;

                                Task.Factory.StartNew(() => StartAuxiliaryHandlerAsync(toCaptureI, gw, response.ServerEpoch, response.EventCookie),
                                    TaskCreationOptions.LongRunning);
                            }

                            // This function will only exit with a connectivity
                            // error or an unhandled exception.
                            await AsyncHandler(0, conn, response.ServerEpoch, response.EventCookie).ConfigureAwait(false);
                        }
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // With no current gateway, later start and stop calls return without
                        // sending until a gateway connects again.
                        _currentGateway = null;

                        // Connectivity errors and WrongClientException mark the gateway failed and
                        // move to the next one. Any other error is logged, handed to waiters and
                        // rethrown, which ends the main loop.
                        if (MessagingHelper.IsConnectivityException(ex) || ex is WrongClientException)
                        {
                            // If the connection breaks, we reconnect and try again.
                            Trace.Log.ConnectionError();

                            _logger.LogDebug("Error connecting to {Host} for event handling.", gw.IP.ToString());

                            if (gw != null)
                            {
                                gw.Failed = true;
                            }

                            // Wait a bit if we're using local cache, we don't need to ratchet down on those
                            // connections but it's smart to wait a bit since the process may just be restarted.
                            if (!_store.IsLocalClient)
                            {
                                // Non-local clients try the next gateway at once; their pause
                                // comes only after a full failed pass.
                                continue;
                            }

                            await Task.Delay(1000).ConfigureAwait(false);
                        }
                        else
                        {
                            _logger.LogError(ex, "An unexpected error occurred while registering for event handling with host {Host}.", gw.IP.ToString());
                            // Has an effect only if no handler has signalled yet. Callers do not
                            // await the StartNew task, so the error surfaces only here and in the
                            // log.
                            _eventHandlingStarted.TrySetException(ex);
                            throw;
                        }
                    }
                }

                // Local clients retry the list at once and never release waiters from here. Their
                // registration calls wait until a handler connects.
                if (_store.IsLocalClient)
                {
                    continue;
                }

                // Non-local clients release waiters after a failed pass, so registration calls
                // return even when no gateway connected, then retry every 30 seconds.
                _eventHandlingStarted.TrySetResult(null);
                await Task.Delay(30000).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one start request on a pooled connection, picking the app or invocation-grid
        /// message by type, with the epoch and cookie from the main event connection. The reply is
        /// read against serverEpoch. CantConnect throws IOException and leaves the record
        /// NotHandling. Only an accepted reply marks it Started.
        /// </summary>
        async Task StartEventHandlingAsync(RegistrationRecord registrationRecord, Gateway gw, uint serverEpoch, ulong eventCookie)
        {
            // This happens in the aux handler migration case.
            if (gw == null)
            {
                return;
            }
            
            if (registrationRecord.Status == EventHandlingStatus.Started)
            {
                return;
            }

            Trace.Log.GetConnectionFromPoolStart(gw.IP.ToString());

            using (var conn = await gw.GetConnectionAsync(CancellationToken.None).ConfigureAwait(false))
            {
                Trace.Log.GetConnectionFromPoolStop();

                var stream = await conn.GetStreamAsync().ConfigureAwait(false);

                switch (registrationRecord.RegistrationType)
                {
                    case EventRegistrationType.AppID:
                        await StartAppEventHandlingRequest.WriteToStreamAsync(stream, registrationRecord.Id, serverEpoch, eventCookie,
                                _store.IsLocalClient, CancellationToken.None).ConfigureAwait(false);
                        break;
                    case EventRegistrationType.InvocationGrid:
                        await StartIgEventHandlingRequest.WriteToStreamAsync(stream, registrationRecord.Id, serverEpoch, eventCookie,
                                _store.IsLocalClient, CancellationToken.None).ConfigureAwait(false);
                        break;
                    default:
                        throw new NotImplementedException(string.Format("Unknown event registration type {0}", registrationRecord.RegistrationType));
                }

                // The app start reply reader handles both request types.
                var result = await StartAppEventHandlingResponse.ReadResponseAsync(stream, serverEpoch).ConfigureAwait(false);

                if (result.ErrorCode == ErrorCode.CantConnect)
                {
                    throw new IOException("Server epoch changed.");
                }

                registrationRecord.Status = EventHandlingStatus.Started;
            }
        }

        /// <summary>
        /// Blocking twin of StartEventHandlingAsync used by RegisterForEvents, with the same early
        /// returns for a null gateway or a started record.
        /// </summary>
        void StartEventHandling(RegistrationRecord registrationRecord, Gateway gw, uint serverEpoch, ulong eventCookie)
        {
            if (gw == null)
            {
                return;
            }

            if (registrationRecord.Status == EventHandlingStatus.Started)
            {
                return;
            }

            Trace.Log.GetConnectionFromPoolStart(gw.IP.ToString());

            using (var conn = gw.GetConnection())
            {
                Trace.Log.GetConnectionFromPoolStop();

                var stream = conn.GetStream();

                switch (registrationRecord.RegistrationType)
                {
                    case EventRegistrationType.AppID:
                        StartAppEventHandlingRequest.WriteToStream(stream, registrationRecord.Id, serverEpoch, eventCookie,
                                _store.IsLocalClient);
                        break;
                    case EventRegistrationType.InvocationGrid:
                        StartIgEventHandlingRequest.WriteToStream(stream, registrationRecord.Id, serverEpoch, eventCookie,
                                _store.IsLocalClient);
                        break;
                    default:
                        throw new NotImplementedException(string.Format("Unknown event registration type {0}", registrationRecord.RegistrationType));
                }

                var result = StartAppEventHandlingResponse.ReadResponse(stream, serverEpoch);

                if (result.ErrorCode == ErrorCode.CantConnect)
                {
                    throw new IOException("Server epoch changed.");
                }

                registrationRecord.Status = EventHandlingStatus.Started;
            }
        }

        /// <summary>
        /// Always sends the invocation-grid start request, whatever the record's type; otherwise it
        /// follows the invocation-grid branch of StartEventHandlingAsync.
        /// </summary>
        async Task StartIgEventHandlingAsync(RegistrationRecord registrationRecord, Gateway gw, uint serverEpoch, ulong eventCookie)
        {
            // This happens in the aux handler migration case.
            if (gw == null)
            {
                return;
            }
            
            if (registrationRecord.Status == EventHandlingStatus.Started)
            {
                return;
            }

            Trace.Log.GetConnectionFromPoolStart(gw.IP.ToString());

            using (var conn = await gw.GetConnectionAsync(CancellationToken.None).ConfigureAwait(false))
            {
                Trace.Log.GetConnectionFromPoolStop();

                var stream = await conn.GetStreamAsync().ConfigureAwait(false);

                await StartIgEventHandlingRequest.WriteToStreamAsync(stream, registrationRecord.Id, serverEpoch, eventCookie,
                        _store.IsLocalClient, CancellationToken.None).ConfigureAwait(false);

                var result = await StartAppEventHandlingResponse.ReadResponseAsync(stream, serverEpoch).ConfigureAwait(false);

                if (result.ErrorCode == ErrorCode.CantConnect)
                {
                    throw new IOException("Server epoch changed.");
                }

                registrationRecord.Status = EventHandlingStatus.Started;
            }
        }

        /// <summary>
        /// A CantConnect reply counts as done. Any other failure is logged and rethrown into the
        /// caller's task.
        /// </summary>
        async Task StopAppEventHandlingAsync(uint appId, Gateway gw, uint serverEpoch)
        {
            // This happens in the aux handler migration case.
            if (gw == null)
            {
                return;
            }

            try
            {
                Trace.Log.GetConnectionFromPoolStart(gw.IP.ToString());

                using (var conn = await gw.GetConnectionAsync(CancellationToken.None).ConfigureAwait(false))
                {
                    Trace.Log.GetConnectionFromPoolStop();

                    var stream = await conn.GetStreamAsync().ConfigureAwait(false);

                    await StopAppEventHandlingRequest.WriteToStreamAsync(stream, appId, _store.IsLocalClient, CancellationToken.None).ConfigureAwait(false);

                    var result = await StopAppEventHandlingResponse.ReadResponseAsync(stream, serverEpoch).ConfigureAwait(false);

                    if (result.ErrorCode == ErrorCode.CantConnect)
                    {
                        // Who cares, server probably restarted.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error occurred when stopping event handling for app {AppId}.", appId);
                throw;
            }
        }

        /// <summary>
        /// Opens an extra event connection to the same gateway, registering with the auxiliary flag
        /// and the main connection's epoch and cookie. An epoch mismatch ends the handler quietly.
        /// A rejection or a different cookie throws into the catch below, which logs it because no
        /// caller observes this task.
        /// </summary>
        async Task StartAuxiliaryHandlerAsync(int handlerId, Gateway gw, uint serverEpoch, ulong eventCookie)
        {
            try
            {
                using (var conn = gw.GetEventConnection())
                {
                    var stream = await conn.GetStreamAsync().ConfigureAwait(false);

                    await RegisterEventHandlingRequest.WriteToStreamAsync(
                        stream, _store.IsLocalClient, true, serverEpoch, eventCookie, CancellationToken.None).ConfigureAwait(false);

                    var response = await RegisterEventHandlingResponse
                        .ReadResponseAsync(stream).ConfigureAwait(false);

                    if (response.ErrorCode == ErrorCode.WrongClient)
                    {
                        _logger.LogError("Host {Host} rejected auxiliary event handler.", gw.IP.ToString());

                        throw new InvalidOperationException("Host rejected auxiliary event handler.");
                    }
                    else if (response.ServerEpoch != serverEpoch)
                    {
                        // Looks like we switched gateways.
                        return;
                    }
                    else if (response.EventCookie != eventCookie)
                    {
                        _logger.LogError("Host {Host} returned unexpected event cookie to aux event handler.", gw.IP.ToString());

                        throw new InvalidOperationException("Unexpected event cookie returned to aux event handler.");
                    }

                    // Handler ids above 0 never touch the started signal.
                    await AsyncHandler(handlerId, conn, response.ServerEpoch, response.EventCookie).ConfigureAwait(false);
                }
            }
            catch (ThreadAbortException)
            {
                // We were asked to exit.
            }
            catch (Exception ex)
            {
                if (MessagingHelper.IsConnectivityException(ex))
                {
                    _logger.LogDebug("Auxiliary event handler registration could not connect. Handler {HandlerId} exiting.", handlerId);
                    return;
                }

                _logger.LogError(ex, "Unexpected error in auxiliary event handler registration. Handler {HandlerId} exiting.", handlerId);
            }
        }

        // All handlers run here after receiving epoch and cookie values
        // and completing initial app registrations.
        async Task AsyncHandler(int handlerId, Gateway.Connection conn, uint serverEpoch, ulong eventCookie)
        {
            // Shared loop for main handler 0 and the auxiliary handlers. Each request carries the
            // previous event's key and the disposition the callback returned for it, e.g. the
            // first request sends Null and NullKey. Each reply carries the next event, or a null
            // key, which resets the disposition to Null.
            bool sentStartedSignal = handlerId > 0;

            try
            {
                var d = AsyncEventDiposition.Null;
                var lastKey = ObjectKey.NullKey;
                var stream = conn.GetStream();

                while (true)
                {
                    AsyncRequest.WriteToStream(stream, eventCookie, d, lastKey, _store.IsLocalClient);

                    // Signalled after the first write and before any reply, so registration
                    // callers resume once the event connection is in use.
                    if (!sentStartedSignal)
                    {
                        _eventHandlingStarted.TrySetResult(null);

                        sentStartedSignal = true;
                    }

                    var response = AsyncResponse.ReadResponse(stream);

                    // Ends this handler. For handler 0 the exception reaches
                    // RegisterWithServerAsync, whose catch decides between reconnecting and
                    // stopping.
                    if (response.ServerEpoch != serverEpoch)
                    {
                        throw new IOException("Server epoch changed.");
                    }

                    lastKey = response.ObjectKey;

                    if (response.ObjectKey.IsNullKey)
                    {
                        d = AsyncEventDiposition.Null;
                    }
                    else
                    {
                        _logger.LogTrace("Async handler {HandlerId} processing {EventType} event for app {AppId}.", handlerId,
                            response.EventType, response.ObjectKey.AppId);

                        // Gives the callback the epoch of the connection that delivered the event.
                        if (response.InvokeEventContext != null)
                        {
                            response.InvokeEventContext.ServerEpoch = serverEpoch;
                        }

                        // keysPending means invoke keys still follow this reply on the stream and
                        // must be consumed before the next request. keysReading marks the span
                        // where a failure leaves the stream at an unknown position.
                        bool keysPending = response.InvokeEventContext?.NumKeys > 0;
                        bool keysReading = false;

                        try
                        {
                            if (response.EventType == EventType.InvokeEval)
                            {
                                // Create a pipeline of the right size to stream uninvoked keys to back to the SDK
                                // Capture large batches of keys so they can be fed through the loader in parallel.
                                int processorCount = Environment.ProcessorCount;

                                if (Debugger.IsAttached)
                                {
                                    // Disable parallel fetching because otherwise you would see multiple ObjectKeys
                                    // in the debugger for Null keys.
                                    processorCount = 1;
                                }

                                var numKeys = response.InvokeEventContext.NumKeys;

                                // With 8 processors, 1000 keys give keysPerProc 125 and batches of
                                // 125; 10000 keys give 1250, capped to batches of 250 below. 3
                                // keys give 1.
                                int keysPerProc = (numKeys < processorCount ? 1 : (numKeys / processorCount));

                                // Harvest up to 250 keys as soon as they arrive for processing. Any remaining keys will still be delivered in larger batches.
                                int pipelineCount = (keysPerProc < 250 ? keysPerProc : 250);

                                // A fresh pipeline for each event is handed to the callback in the
                                // context. The callback runs before any key is read, so it can
                                // consume batches while keys are posted below.
                                response.InvokeEventContext.EvalKeyPipeline = new System.Threading.Tasks.Dataflow.BatchBlock<ObjectKey>(pipelineCount);
                            }

                            // The disposition returned here is sent with the next request.
                            d = await _asyncEventCallback(
                                response.ObjectKey, response.EventType, response.InvokeEventContext, _store.GridConnection).ConfigureAwait(false);

                            if (response.InvokeEventContext?.NumKeys > 0)
                            {
                                keysReading = true;

                                // Keys enter the pipeline only when the callback reports
                                // InvokeStarted and a pipeline exists, which only InvokeEval
                                // events get. Otherwise they are flushed so the stream lines up
                                // with the next reply.
                                if ((d == AsyncEventDiposition.InvokeStarted) && (response.InvokeEventContext.EvalKeyPipeline != null))
                                {
                                    // READ and deliver keys to the pipeline.
                                    foreach (var invokeKey in AsyncResponse.ReadInvokeKeys(stream, response.InvokeEventContext.NumKeys))
                                    {
                                        System.Threading.Tasks.Dataflow.DataflowBlock.Post(response.InvokeEventContext.EvalKeyPipeline, invokeKey);
                                    }

                                    // Complete lets the BatchBlock emit a final short batch, e.g.
                                    // 1010 keys in batches of 250 give four full batches, then one
                                    // of 10.
                                    response.InvokeEventContext.EvalKeyPipeline.Complete();
                                }
                                else
                                {
                                    // FLUSH keys from the stream without reading/deserializing them.
                                    AsyncResponse.FlushInvokeKeys(stream, response.InvokeEventContext.NumKeys);
                                }

                                keysReading = false;
                                keysPending = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A callback failure is logged and reported as NotHandled on the next
                            // request rather than ending the handler, unless keys were being read.
                            _logger.LogError(ex, "Unhandled exception thrown from event callback for appId {AppId}.", response.ObjectKey.AppId);
                            d = AsyncEventDiposition.NotHandled;

                            if (keysReading)
                            {
                                // The stream position is unknown; the connection can no longer be used.
                                throw new IOException("Invoke keys could not be read from the event stream.", ex);
                            }

                            // The callback failed before the keys were consumed, so they are
                            // flushed to keep the stream aligned. A failure in this flush reaches
                            // the outer catch.
                            if (keysPending)
                            {
                                AsyncResponse.FlushInvokeKeys(stream, response.InvokeEventContext.NumKeys);
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // We were asked to exit.
            }
            catch (Exception ex)
            {
                // Handler 0 rethrows any other error so RegisterWithServerAsync can mark the
                // gateway and reconnect. Auxiliary handlers end quietly on connectivity errors and
                // after logging otherwise.
                if (handlerId == 0)
                {
                    _logger.LogDebug("Main AsyncHandler task exiting.");
                    throw;
                }

                if (MessagingHelper.IsConnectivityException(ex))
                {
                    _logger.LogDebug("Auxiliary AsyncHandler task {HandlerId} exiting.", handlerId);
                    return;
                }

                _logger.LogError(ex, "Auxiliary AsyncHandler task {HandlerId} encountered unexpected error.", handlerId);
            }
        }

        /// <summary>
        /// Completed at most once per instance, since later TrySet calls do nothing. After the
        /// first connection or failed pass, every registration call goes on without waiting.
        /// </summary>
        private TaskCompletionSource<object> _eventHandlingStarted = new TaskCompletionSource<object>();
        private Func<ObjectKey, EventType, InvokeEventContext, GridConnection, Task<AsyncEventDiposition>> _asyncEventCallback;
        /// <summary>
        /// Keyed by registration type name plus id; read and changed only while holding
        /// _registrationGuard.
        /// </summary>
        private Dictionary<string, RegistrationRecord> _registeredAppIds = new Dictionary<string, RegistrationRecord>();
        private Store _store;
        /// <summary>
        /// Count of one, used as a lock through both Wait and WaitAsync. It is not reentrant, so
        /// code holding it must not call the public registration methods.
        /// </summary>
        private SemaphoreSlim _registrationGuard = new SemaphoreSlim(1);

        /// <summary>
        /// Written by the main loop without the guard; null between a failure and the next
        /// connection.
        /// </summary>
        private Gateway _currentGateway;
        /// <summary>
        /// Epoch and cookie from the last main event registration, read by later registrations. The
        /// epoch starts at 0.
        /// </summary>
        private uint _serverEpoch;
        private ulong _eventCookie;

        private int _eventConnectionCount;

        private ILogger _logger;
    }
}
