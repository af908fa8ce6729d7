/*
 * Routes events from remote servers to client-side handlers through static registries. Each
 * registration method stores a callback on the Cache, then records the cache in a per-event
 * dictionary keyed by an EventRegistrationKey built from the store's GridConnection and the cache
 * Id, and finally asks the store to register for events. OnEventAsync rebuilds the same key from
 * the event's connection and AppId, looks it up under that dictionary's own lock, and then either
 * awaits the cache's handler, queues the work on a scheduler, or calls a grid-wide delegate. It
 * returns an AsyncEventDiposition that tells the caller whether the event was handled, started, or
 * had no handler. An event arriving before its registration is recorded finds no entry and gets
 * NotHandled or NoInvokeHandler.
 */
using Aldator.Client.MethodInvocation;
using Aldator.Client.Net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Aldator.Client
{
	/// <summary>
	/// Provides an interface through which a Cache or IG instance can receive events from remote servers.
	/// </summary>
	public static partial class ServiceEvents
	{
        #region Invocation Grid Handlers

        /// <summary>
        /// Each invocation grid delegate is one process-wide slot, not one per connection or per
        /// grid. SetInvocationGridHandlers sets them all together, and OnEventAsync reads them
        /// without a lock. A null slot makes the matching event return NotHandled.
        /// </summary>
        private static Action<ObjectKey> _invocationGridSignalHandler;
        private static Action<ObjectKey> _invocationGridSignalMetaHandler;
        private static Action<ObjectKey> _invocationGridRunSimHandler;
        private static Action<ObjectKey> _invocationGridRekeySimHandler;
        private static Action<ObjectKey> _invocationGridStartRecordingHandler;
        private static Action<ObjectKey> _invocationGridStopRecordingHandler;
        /// <summary>
        /// The stop handler takes no ObjectKey, unlike the other grid delegates, because
        /// OnEventAsync calls it with no arguments.
        /// </summary>
        private static Action _invocationGridStopHandler;

        #endregion

        #region Backing store maps to client

        /// <summary>
        /// Each registry maps (connection, cache Id) to the Cache that handles that event kind, and
        /// each dictionary is also its own lock object. Registering again under the same key
        /// overwrites the entry, so the latest Cache instance receives the events.
        /// </summary>
        private static Dictionary<EventRegistrationKey, Cache> _loadObjectRegistrations = new Dictionary<EventRegistrationKey, Cache>();
        private static Dictionary<EventRegistrationKey, Cache> _storeObjectRegistrations = new Dictionary<EventRegistrationKey, Cache>();
        private static Dictionary<EventRegistrationKey, Cache> _eraseObjectRegistrations = new Dictionary<EventRegistrationKey, Cache>();
        private static Dictionary<EventRegistrationKey, Cache> _foreachRegistrations = new Dictionary<EventRegistrationKey, Cache>();

        #endregion

        #region Event handlers

        /// <summary>
        /// Looked up for the Timeout, LowMemory and Dependency event types.
        /// </summary>
        private static Dictionary<EventRegistrationKey, Cache> _expirationRegistrations =
			new Dictionary<EventRegistrationKey, Cache>();
        private static Dictionary<EventRegistrationKey, Cache> _singleObjectInvokeRegistrations =
            new Dictionary<EventRegistrationKey, Cache>();
        /// <summary>
        /// OnEventAsync queues single-key invokes here and returns at once instead of awaiting the
        /// handler.
        /// </summary>
        private static SingleObjectInvokeHandlerScheduler _singleObjectInvokeScheduler
            = new SingleObjectInvokeHandlerScheduler();
        private static Dictionary<EventRegistrationKey, Cache> _postEventHandlerRegistrations =
            new Dictionary<EventRegistrationKey, Cache>();
        /// <summary>
        /// Receives both the matching Cache and the firehose delegate for a posted event; either
        /// one may be null.
        /// </summary>
        private static PostedEventHandlerScheduler _postEventHandlerScheduler =
            new PostedEventHandlerScheduler();
        /// <summary>
        /// Keyed by connection alone, so a connection has at most one firehose handler and a later
        /// registration replaces it.
        /// </summary>
        private static Dictionary<GridConnection, Func<ObjectKey, EventPayload, Task>> _postEventFirehoseRegistrations =
            new Dictionary<GridConnection, Func<ObjectKey, EventPayload, Task>>();
        #endregion

        #region Client Invoke Method

        /// <summary>
        /// Shared by the InvokeEval and InvokeMerge events. SetInvokeHandler rejects a second Cache
        /// instance for an existing key, so the first instance registered stays in place.
        /// </summary>
        private static Dictionary<EventRegistrationKey, Cache> _invokeRegistrations =
            new Dictionary<EventRegistrationKey, Cache>();
        /// <summary>
        /// Keyed by the ordinal pair that ToOperationOrdinals produces from an operation id.
        /// OnEventAsync matches it against the InvokeOp and MergeOp carried in the event context.
        /// </summary>
        private static Dictionary<(ulong InvokeOp, ulong MergeOp), InvokeOnceHandler> _invokeOnceRegistrations =
            new Dictionary<(ulong InvokeOp, ulong MergeOp), InvokeOnceHandler>();

        #endregion

        /// <summary>
        /// Register for expiration events in the cache when a cache is established
        /// on either a remote client or server.
        /// </summary>
        [Obsolete("Use synchronous SetExpirationHandler instead.")]
		public static Task SetExpirationHandlerAsync<TKey, TValue>(Cache<TKey, TValue> cache,
			Func<TKey, ExpirationType, Task<ObjectDisposition>> callback)
		{
			// Does the same work as the synchronous SetExpirationHandler, but returns the server
			// registration task so the caller can await it. Nothing here removes the local entry
			// if that task fails.
			lock (_expirationRegistrations)
			{
				// The callback is assigned inside the same lock as the dictionary write, so any
				// OnEventAsync lookup that finds this entry also sees the callback.
				cache.ExpirationCallback = callback;
				// OnEventAsync builds the lookup key from the event's connection and objKey.AppId,
				// so it matches only when that AppId equals this cache's Id.
				var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
				_expirationRegistrations[key] = cache;
			}

			// The local entry is already in place, so events can be routed before this task
			// completes.
			return cache.Store.RegisterForEventHandlingAsync(cache.Id, cache.Name);
		}

        /// <summary>
        /// Register for load object events in the cache when a cache is established
        /// on either a remote client or server.
        /// </summary>
        /// <remarks>
        /// <para>Once a <i>CacheClientContext</i> is created and the <i>ClientContext</i> associated with that
        /// <i>CacheClientContext</i> has joined the grid, the following events may require an application to take action:</para>
        /// <para>1) The <i>Load Object Event</i> is sent to client apps when new instances of an object that has been 
        /// posted to any grid via the <i>persist invalid object</i> flag needs to be invalidated on another IGrid.  
        /// Only one load handler per object is ever invoked and will be invoked in a round-robin fashion 
        /// on all connected IGrids.</para>
        /// </remarks>
        [Obsolete("Use synchronous SetLoadObjectHandler instead.")]
        public static Task SetLoadObjectHandlerAsync<TKey, TValue>(Cache<TKey, TValue> cache,
			Func<TKey, Task<ValueFactoryResult<TValue>>> valueFactory)
		{
			lock (_loadObjectRegistrations)
			{
				// As with expiration, the callback is stored and the cache is recorded under one
				// lock before server registration begins.
				cache.LoadObjectCallback = valueFactory;
				var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
				_loadObjectRegistrations[key] = cache;
			}

			return cache.Store.RegisterForEventHandlingAsync(cache.Id, cache.Name);
		}

        /// <summary>
        /// Register for store object events in the cache when a cache is established on either a remote 
        /// client or server.
        /// </summary>
        [Obsolete("Use synchronous SetStoreObjectHandler instead.")]
        public static Task SetStoreObjectHandlerAsync<TKey, TValue>(Cache<TKey, TValue> cache,
			Func<TKey, TValue, Task> callback)
		{
			lock (_storeObjectRegistrations)
			{
				// The store callback is set together with the registry entry, so an
				// EventType.Store lookup that finds the cache can call OnStoreObjectAsync.
				cache.StoreObjectCallback = callback;
				var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
				_storeObjectRegistrations[key] = cache;
			}

			return cache.Store.RegisterForEventHandlingAsync(cache.Id, cache.Name);
		}

        /// <summary>
        /// Register for erase object events in the cache when a cache is established on either a remote client
        /// or server.
        /// </summary>
        [Obsolete("Use synchronous SetEraseObjectHandler instead.")]
        public static Task SetEraseObjectHandlerAsync<TKey, TValue>(Cache<TKey, TValue> cache,
			Func<TKey, Task> callback)
		{
			lock (_eraseObjectRegistrations)
			{
				// The erase registry entry and callback are set under one lock, in the same
				// pattern as the other backing-store registrations.
				cache.EraseObjectCallback = callback;
				var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
				_eraseObjectRegistrations[key] = cache;
			}

			return cache.Store.RegisterForEventHandlingAsync(cache.Id, cache.Name);
		}

		/// <summary>
		/// Register for posted event events in the IG when a cache is established on either a remote client
		/// or server.
		/// </summary>
		[Obsolete("Use synchronous SetPostedEventHandler instead.")]
		public static Task SetPostedEventHandlerAsync<TKey, TValue>(Cache<TKey, TValue> cache,
			Func<TKey, EventPayload, Task> callback)
		{
			lock (_postEventHandlerRegistrations)
			{
				// Registers only the per-cache handler. The per-connection firehose lives in a
				// separate registry, and both are checked for each posted event.
				cache.PostedEventCallback = callback;
				var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
				_postEventHandlerRegistrations[key] = cache;
			}

			return cache.Store.RegisterForEventHandlingAsync(cache.Id, cache.Name);
		}

        /// <summary>
        /// Overwrites all seven grid delegates with no lock, and each call replaces the handlers of
        /// any earlier call. Passing null for a delegate disables that event type.
        /// </summary>
        internal static void SetInvocationGridHandlers(GridConnection gridConnection, uint igId,
            Action<ObjectKey> signalHandler, Action<ObjectKey> signalMetaHandler, Action stopHandler,
            Action<ObjectKey> runSimHandler, Action<ObjectKey> rekeySimHandler,
            Action<ObjectKey> startRecordingHandler, Action<ObjectKey> stopRecordingHandler)
        {
            _invocationGridSignalHandler = signalHandler;
            _invocationGridSignalMetaHandler = signalMetaHandler;
            _invocationGridStopHandler = stopHandler;
            _invocationGridRunSimHandler = runSimHandler;
            _invocationGridRekeySimHandler = rekeySimHandler;
            _invocationGridStartRecordingHandler = startRecordingHandler;
            _invocationGridStopRecordingHandler = stopRecordingHandler;
            // The delegates are assigned before IG registration, so events that arrive after the
            // server registers already find them.
            gridConnection.Store.RegisterForIGEventHandling(igId);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void SetInvokeOnceHandler(uint igId, string operationId, InvokeOnceHandler invokeOnceHandler)
        {
            // Dictionary.Add throws on a duplicate key, so registering the same operation id twice
            // fails instead of replacing the existing handler.
            lock (_invokeOnceRegistrations)
                _invokeOnceRegistrations.Add(operationId.ToOperationOrdinals(), invokeOnceHandler);

            // Registers through the handler's own GridConnection. OnEventAsync, however, looks up
            // invoke-once handlers by operation ordinals only, not by connection.
            invokeOnceHandler.GridConnection.Store.RegisterForIGEventHandling(igId);
        }

        /// <summary>
        /// Dispatches one server event by type. Remove, Save and NotHandled report a finished
        /// handling outcome; InvokeStarted means the work was queued or started; NoInvokeHandler
        /// means no handler matches. Exceptions thrown by awaited handlers or parameter reads
        /// propagate to the caller.
        /// </summary>
        internal static async Task<AsyncEventDiposition> OnEventAsync(ObjectKey objKey, EventType eventType,
            InvokeEventContext invokeEventContext, GridConnection conn)
        {
            // Assigned only in the InvokeEval, InvokeMerge and default branches, which break to
            // the final return; every other branch returns directly.
            AsyncEventDiposition result;
            bool isHandlerFound = false;
            Cache cache = null;
            byte[] rawParamData;
            InvokeOperationArgs invokeArgs;

            switch (eventType)
            {
                // The three expiration causes share one registry, and the event type is passed
                // through so the cache can tell them apart.
                case EventType.Timeout:
                case EventType.LowMemory:
                case EventType.Dependency:
                    var expKey = new EventRegistrationKey(conn, objKey.AppId);
                    // The lock covers only the lookup. The handler is awaited outside it, so a
                    // slow callback does not block other registrations or lookups.
                    lock (_expirationRegistrations)
                    {
                        isHandlerFound = _expirationRegistrations.TryGetValue(expKey, out cache);
                    }

                    if (isHandlerFound)
                    {
                        // The disposition comes from the cache's own expiration handling.
                        return await cache.OnExpiredAsync(objKey, eventType).ConfigureAwait(false);
                    }

                    return AsyncEventDiposition.NotHandled;

                // Load, Store and Erase follow one pattern: await the cache's handler, then return
                // Remove. An exception from the handler skips the return and propagates.
                case EventType.Load:
                    var loadKey = new EventRegistrationKey(conn, objKey.AppId);
                    lock (_loadObjectRegistrations)
                    {
                        isHandlerFound = _loadObjectRegistrations.TryGetValue(loadKey, out cache);
                    }

                    if (isHandlerFound)
                    {
                        await cache.OnLoadObjectAsync(objKey).ConfigureAwait(false);
                        // Returned only after the load task completes.
                        return AsyncEventDiposition.Remove;
                    }

                    return AsyncEventDiposition.NotHandled;

                case EventType.Store:
                    var storeKey = new EventRegistrationKey(conn, objKey.AppId);
                    lock (_storeObjectRegistrations)
                    {
                        isHandlerFound = _storeObjectRegistrations.TryGetValue(storeKey, out cache);
                    }

                    if (isHandlerFound)
                    {
                        // Store completes before Remove is reported.
                        await cache.OnStoreObjectAsync(objKey).ConfigureAwait(false);
                        return AsyncEventDiposition.Remove;
                    }

                    return AsyncEventDiposition.NotHandled;

                case EventType.Erase:
                    var eraseKey = new EventRegistrationKey(conn, objKey.AppId);
                    lock (_eraseObjectRegistrations)
                    {
                        isHandlerFound = _eraseObjectRegistrations.TryGetValue(eraseKey, out cache);
                    }

                    if (isHandlerFound)
                    {
                        // Erase completes before Remove is reported.
                        await cache.OnEraseObjectAsync(objKey).ConfigureAwait(false);
                        return AsyncEventDiposition.Remove;
                    }

                    return AsyncEventDiposition.NotHandled;

                case EventType.PostEvent:
                    // Posted events and all invoke events need the context, so a null context
                    // throws instead of returning a disposition.
                    if (invokeEventContext == null)
                    {
                        throw new InvalidOperationException($"An {nameof(InvokeEventContext)} was not supplied to the PostEvent handler.");
                    }

                    lock (_postEventHandlerRegistrations)
                    {
                        var postEventKey = new EventRegistrationKey(conn, objKey.AppId);
                        isHandlerFound = _postEventHandlerRegistrations.TryGetValue(postEventKey, out cache);
                    }

                    // Check for a firehose handler that receives every posted event on this connection.
                    Func<ObjectKey, EventPayload, Task> firehoseHandler = null;
                    bool isFirehoseHandlerFound = false;

                    lock (_postEventFirehoseRegistrations)
                    {
                        // The firehose is looked up by connection alone, regardless of which cache
                        // the event targets.
                        isFirehoseHandlerFound =
                            _postEventFirehoseRegistrations.TryGetValue(conn, out firehoseHandler);
                    }

                    // Either handler is enough. For example, with a firehose on conn but no cache
                    // registered for AppId 7, the scheduler gets a null cache and the firehose,
                    // and InvokeStarted is returned without waiting for either one.
                    if (isHandlerFound || isFirehoseHandlerFound)
                    {
                        _postEventHandlerScheduler.Enqueue(conn, cache, objKey, invokeEventContext, firehoseHandler);
                        return AsyncEventDiposition.InvokeStarted;
                    }

                    // Returned only when neither a cache handler nor a firehose is registered.
                    return AsyncEventDiposition.NoInvokeHandler;

                case EventType.InvokeOneKey:
                    if (invokeEventContext == null)
                    {
                        throw new InvalidOperationException($"An {nameof(InvokeEventContext)} was not supplied to the PostEvent handler.");
                    }

                    lock (_singleObjectInvokeRegistrations)
                    {
                        // Single-key invokes are keyed by the context's AppId rather than
                        // objKey.AppId.
                        var invokeKey = new EventRegistrationKey(conn, invokeEventContext.AppId);
                        isHandlerFound = _singleObjectInvokeRegistrations.TryGetValue(invokeKey, out cache);
                    }

                    if (isHandlerFound)
                    {
                        // Handler execution is left to the scheduler, so InvokeStarted means
                        // queued, not finished.
                        _singleObjectInvokeScheduler.Enqueue(cache, objKey, invokeEventContext);
                        return AsyncEventDiposition.InvokeStarted;
                    }

                    return AsyncEventDiposition.NoInvokeHandler;

                case EventType.InvokeEval:
                    if (invokeEventContext == null)
                    {
                        throw new InvalidOperationException($"An {nameof(InvokeEventContext)} was not supplied to the Invoke Eval handler.");
                    }

                    lock (_invokeRegistrations)
                    {
                        var invokeKey = new EventRegistrationKey(conn, invokeEventContext.AppId);
                        isHandlerFound = _invokeRegistrations.TryGetValue(invokeKey, out cache);
                    }

                    if (isHandlerFound)
                    {
                        // Selects the parameter source. Object parameters are read through the
                        // cache's store with the context's cancellation token, and this call
                        // blocks until the read completes. Inline parameters come straight from
                        // the context. Immediate and unknown kinds throw.
                        switch (invokeEventContext.InvokeParamType)
                        {
                            case InvokeParamType.Object:
                                rawParamData = cache.Store.ReadInvokeParamObject(invokeEventContext, invokeEventContext.CancellationToken);
                                break;
                            case InvokeParamType.Inline:
                                rawParamData = invokeEventContext.InlineParamsData;
                                break;
                            case InvokeParamType.Immediate:
                                throw new NotSupportedException("Immediate params not supported");

                            default:
                                throw new NotImplementedException("unexpected InvokeParamType");
                        }

                        // We know their must be args because even with an empty object, we create a serialized version of
                        // an empty object.
                        invokeArgs = InvokeOperationArgs.FromRawParamData(rawParamData);

                        try
                        {
                            // A KeyNotFoundException from OnEval means the cache has no handler
                            // under the event's operation id, and it is mapped to NoInvokeHandler.
                            // Any other exception propagates.
                            cache.OnEval(invokeEventContext, invokeArgs);
                            result = AsyncEventDiposition.InvokeStarted;
                        }
                        catch (KeyNotFoundException)
                        {
                            // The invoke handler associated with this op id isn't available.
                            result = AsyncEventDiposition.NoInvokeHandler;
                        }
                    }
                    else
                    {
                        return AsyncEventDiposition.NoInvokeHandler;
                    }

                    // Falls through to the final return with the result chosen above.
                    break;

                // Merge reads no parameters; it only needs the context and the same invoke
                // registry that eval uses.
                case EventType.InvokeMerge:
                    if (invokeEventContext == null)
                    {
                        throw new InvalidOperationException($"An {nameof(InvokeEventContext)} was not supplied to the Invoke Merge handler.");
                    }

                    lock (_invokeRegistrations)
                    {
                        var invokeKey = new EventRegistrationKey(conn, invokeEventContext.AppId);
                        isHandlerFound = _invokeRegistrations.TryGetValue(invokeKey, out cache);
                    }

                    if (isHandlerFound)
                    {
                        try
                        {
                            // A KeyNotFoundException here is mapped to NoInvokeHandler, the same
                            // as in the eval branch.
                            cache.OnMerge(invokeEventContext);
                            result = AsyncEventDiposition.InvokeStarted;
                        }
                        catch (KeyNotFoundException)
                        {
                            // The invoke handler associated with this op id isn't available.
                            result = AsyncEventDiposition.NoInvokeHandler;
                        }
                    }
                    else
                    {
                        return AsyncEventDiposition.NoInvokeHandler;
                    }

                    break;

                case EventType.StopInvocationGrid:
                    // Each grid event calls its delegate synchronously and returns Save, or
                    // returns NotHandled if the slot is null.
                    if (_invocationGridStopHandler == null)
                        return AsyncEventDiposition.NotHandled;

                    _invocationGridStopHandler();
                    return AsyncEventDiposition.Save;

                case EventType.RefreshInvocationGrid:
                    if (_invocationGridSignalHandler == null)
                        return AsyncEventDiposition.NotHandled;

                    // Refresh events go to the signal handler with the event's key.
                    _invocationGridSignalHandler(objKey);
                    return AsyncEventDiposition.Save;

                case EventType.MetaSignalInvocationGrid:
                    if (_invocationGridSignalMetaHandler == null)
                        return AsyncEventDiposition.NotHandled;

                    // Meta signals use a separate delegate from plain refresh signals.
                    _invocationGridSignalMetaHandler(objKey);
                    return AsyncEventDiposition.Save;

                case EventType.InvocationGridRunSimulation:
                    if (_invocationGridRunSimHandler == null)
                        return AsyncEventDiposition.NotHandled;

                    // The simulation and recording events below use the same null-check-then-Save
                    // pattern.
                    _invocationGridRunSimHandler(objKey);
                    return AsyncEventDiposition.Save;

                case EventType.InvocationGridSimulationRekey:
                    if (_invocationGridRekeySimHandler == null)
                        return AsyncEventDiposition.NotHandled;

                    _invocationGridRekeySimHandler(objKey);
                    return AsyncEventDiposition.Save;

                case EventType.InvocationGridStartRecording:
                    if (_invocationGridStartRecordingHandler == null)
                        return AsyncEventDiposition.NotHandled;

                    // The recording delegates receive the event's key, as the signal handlers do.
                    _invocationGridStartRecordingHandler(objKey);
                    return AsyncEventDiposition.Save;

                case EventType.InvocationGridStopRecording:
                    if (_invocationGridStopRecordingHandler == null)
                        return AsyncEventDiposition.NotHandled;

                    _invocationGridStopRecordingHandler(objKey);
                    return AsyncEventDiposition.Save;

                case EventType.InvokeOnceEval:
                    if (invokeEventContext == null)
                    {
                        throw new InvalidOperationException($"An {nameof(InvokeEventContext)} was not supplied to the InvokeOnce Eval handler.");
                    }

                    // With no cache involved, Object parameters are read through the connection's
                    // store. Parameters are read before the handler lookup, so they are read even
                    // when no handler matches.
                    switch (invokeEventContext.InvokeParamType)
                    {
                        case InvokeParamType.Object:
                            rawParamData = conn.Store.ReadInvokeParamObject(invokeEventContext, invokeEventContext.CancellationToken);
                            break;
                        case InvokeParamType.Inline:
                            rawParamData = invokeEventContext.InlineParamsData;
                            break;
                        case InvokeParamType.Immediate:
                            throw new NotSupportedException("Immediate params not supported");

                        default:
                            throw new NotImplementedException("unexpected InvokeParamType");
                    }

                    // We know their must be args because even with an empty object, we create a serialized version of
                    // an empty object.
                    invokeArgs = InvokeOperationArgs.FromRawParamData(rawParamData);
                    // The tuple has the same shape as the ordinal pair that SetInvokeOnceHandler
                    // stores.
                    var invokeOnceKey = (invokeEventContext.InvokeOp, invokeEventContext.MergeOp);
                    InvokeOnceHandler invokeOnceHandler = null;
                    lock (_invokeOnceRegistrations)
                    {
                        isHandlerFound = _invokeOnceRegistrations.TryGetValue(invokeOnceKey, out invokeOnceHandler);
                    }

                    if (isHandlerFound)
                    {
                        // This does the actual work of setting results into the cache.
                        invokeOnceHandler.DoEval(invokeEventContext, invokeArgs);
                        // InvokeStarted is reported once DoEval returns.
                        return AsyncEventDiposition.InvokeStarted;
                    }
                    else
                    {
                        return AsyncEventDiposition.NoInvokeHandler;
                    }

                case EventType.InvokeOnceMerge:
                    if (invokeEventContext == null)
                    {
                        throw new InvalidOperationException($"An {nameof(InvokeEventContext)} was not supplied to the InvokeOnce Eval handler.");
                    }

                    // Reuses the invokeOnceKey and invokeOnceHandler variables declared in the
                    // eval case, since locals declared in a switch section are in scope for the
                    // whole switch.
                    invokeOnceKey = (invokeEventContext.InvokeOp, invokeEventContext.MergeOp);
                    lock (_invokeOnceRegistrations)
                    {
                        isHandlerFound = _invokeOnceRegistrations.TryGetValue(invokeOnceKey, out invokeOnceHandler);
                    }

                    if (isHandlerFound)
                    {
                        // Merge gets no parameter data, only the context.
                        invokeOnceHandler.DoMerge(invokeEventContext);
                        return AsyncEventDiposition.InvokeStarted;
                    }
                    else
                    {
                        return AsyncEventDiposition.NoInvokeHandler;
                    }

                // Query filter events are accepted but are always reported as NotHandled.
                case EventType.QueryFilter:
                    return AsyncEventDiposition.NotHandled;

                default:
                    // Any other event type is reported as NotHandled.
                    result = AsyncEventDiposition.NotHandled;
                    break;
            }

            // Reached only from the InvokeEval, InvokeMerge and default branches.
            return result;
        }
    }
}
