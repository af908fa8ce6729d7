using Aldator.Client.MethodInvocation;
using Aldator.Client.Net;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Aldator.Client
{
	/// <summary>
	/// Provides an interface through which a Cache or IG instance can receive events from remote servers.
	/// </summary>
	public static partial class ServiceEvents
	{
        /// <summary>
        /// Gets or sets a method to be invoked when an object expires.
        /// </summary>
        /// <param name="cache">The Cache on which to set the expiration handler.</param>
        /// <param name="asyncCallback">The method to invoke when objects expire. The method's return value determines
        /// the disposition of the object.</param>
        /// <remarks>
        /// <para>Once a <i>CacheClientContext</i> is created and the <i>ClientContext</i> associated with that
        /// <i>CacheClientContext</i> has joined the grid, the following events may require an application to take action:</para>
        /// <para>1) The <i>Expiration Event</i> is sent when there are memory pressure conditions on the grid and from time-to-time for objects with expiration
        /// dates. If ObjectDiposition.Save is returned then the object will be reset to a bumped state (Modified = false).  This will help
        /// keep an app's objects in memory for a longer period of time.  If ObjectDiposition.Remove is returned, any dependent objects that haven't
        /// already reset for other reasons will receive Expiration events.  An application may also ignore these events all together and simply
        /// wait for objects to be evicted, dependency chains be released, and ObjectExpired events sent.</para>
        /// </remarks>
        public static void SetExpirationHandler<TKey, TValue>(Cache<TKey, TValue> cache, Func<TKey, ExpirationType, Task<ObjectDisposition>> asyncCallback)
        {
            lock (_expirationRegistrations)
            {
                cache.ExpirationCallback = asyncCallback;
                var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
                _expirationRegistrations[key] = cache;
            }

            // For asynchronous callback, use pattern of waiting to register with server, which is not always quick.
            cache.Store.RegisterForEventHandling(cache.Id, cache.Name);
        }

        /// <summary>
        /// Gets or sets a method to be invoked when an object expires.
        /// </summary>
        /// <param name="cache">The Cache on which to set the expiration handler.</param>
        /// <param name="callback">The method to invoke when objects expire. The method's return value determines
        /// the disposition of the object.</param>
        /// <remarks>
        /// <para>Once a <i>CacheClientContext</i> is created and the <i>ClientContext</i> associated with that
        /// <i>CacheClientContext</i> has joined the grid, the following events may require an application to take action:</para>
        /// <para>1) The <i>Expiration Event</i> is sent when there are memory pressure conditions on the grid and from time-to-time for objects with expiration
        /// dates. If ObjectDiposition.Save is returned then the object will be reset to a bumped state (Modified = false).  This will help
        /// keep an app's objects in memory for a longer period of time.  If ObjectDiposition.Remove is returned, any dependent objects that haven't
        /// already reset for other reasons will receive Expiration events.  An application may also ignore these events all together and simply
        /// wait for objects to be evicted, dependency chains be released, and ObjectExpired events sent.</para>
        /// </remarks>
        public static void SetExpirationHandler<TKey, TValue>(Cache<TKey, TValue> cache, Func<TKey, ExpirationType, ObjectDisposition> callback)
        {
            Func<TKey, ExpirationType, Task<ObjectDisposition>> asyncCallback =
                (TKey key, ExpirationType reason) => Task.FromResult(callback(key, reason));
            SetExpirationHandler(cache, asyncCallback);
        }

        /// <summary>
        /// Gets or sets a method that loads objects from a grid in an asynchronous manner.
        /// </summary>
        /// <param name="cache">The Cache whose load object handler to set.</param>
        /// <param name="asyncValueFactory">The method that performs the load and returns the <see cref="ValueFactoryResult{TValue}"/> with the loaded value.</param>
        /// <remarks>
        /// <para>Once a <i>CacheClientContext</i> is created and the <i>ClientContext</i> associated with that
        /// <i>CacheClientContext</i> has joined the grid, the following events may require an application to take action:</para>
        /// <para>1) The <i>Load Object Event</i> is sent to client apps when new instances of an object that has been 
        /// posted to any grid via the <i>persist invalid object</i> flag needs to be invalidated on another IGrid.  
        /// Only one load handler per object is ever invoked and will be invoked in a round-robin fashion 
        /// on all connected IGrids.</para>
        /// </remarks>
        public static void SetLoadObjectHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Func<TKey, Task<ValueFactoryResult<TValue>>> asyncValueFactory)
        {
            lock (_loadObjectRegistrations)
            {
                cache.LoadObjectCallback = asyncValueFactory;
                var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
                _loadObjectRegistrations[key] = cache;
            }

            cache.Store.RegisterForEventHandling(cache.Id, cache.Name);
        }

        /// <summary>
        /// Gets or sets a method that loads objects from a grid.
        /// </summary>
        /// <param name="cache">The Cache whose load object handler to set.</param>
        /// <param name="valueFactory">The method that performs the load and returns the <see cref="ValueFactoryResult{TValue}"/> with the loaded value.</param>
        /// <remarks>
        /// <para>Once a <i>CacheClientContext</i> is created and the <i>ClientContext</i> associated with that
        /// <i>CacheClientContext</i> has joined the grid, the following events may require an application to take action:</para>
        /// <para>1) The <i>Load Object Event</i> is sent to client apps when new instances of an object that has been 
        /// posted to any grid via the <i>persist invalid object</i> flag needs to be invalidated on another IGrid.  
        /// Only one load handler per object is ever invoked and will be invoked in a round-robin fashion 
        /// on all connected IGrids.</para>
        /// </remarks>
        public static void SetLoadObjectHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Func<TKey, ValueFactoryResult<TValue>> valueFactory)
        {
            Func<TKey, Task<ValueFactoryResult<TValue>>> asyncValueFactory =
                (TKey key) => Task.FromResult(valueFactory(key));
            SetLoadObjectHandler(cache, asyncValueFactory);
        }

        /// <summary>
        /// Gets or sets a method that stores objects to a grid in an asynchronous manner.
        /// </summary>
        /// <param name="cache">The Cache whose store object handler to set.</param>
        /// <param name="asyncCallback">The method to invoke when an object should be stored. Until the returned Task completes,
        /// the object will remain in a modified state in the grid.</param>
        public static void SetStoreObjectHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Func<TKey, TValue, Task> asyncCallback)
        {
            lock (_storeObjectRegistrations)
            {
                cache.StoreObjectCallback = asyncCallback;
                var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
                _storeObjectRegistrations[key] = cache;
            }

            // For asynchronous callback, use pattern of waiting to register with server, which is not always quick.
            cache.Store.RegisterForEventHandling(cache.Id, cache.Name);
        }

        /// <summary>
        /// Gets or sets a method that stores objects to a grid.
        /// </summary>
        /// <param name="cache">The Cache whose store object handler to set.</param>
        /// <param name="callback">The method to invoke when an object should be stored. The object remains in a modified
        /// state in the grid until the method returns.</param>
        public static void SetStoreObjectHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Action<TKey, TValue> callback)
        {
            Func<TKey, TValue, Task> asyncCallback =
                (TKey key, TValue value) => { callback(key, value); return Task.CompletedTask; };
            SetStoreObjectHandler(cache, asyncCallback);
        }

        /// <summary>
        /// Gets or sets a method that removes objects from a backing data store.
        /// </summary>
        /// <param name="cache">The Cache whose erase object handler to set.</param>
        /// <param name="asyncCallback">The method to invoke when an object should be erased. The object is not removed
        /// from the grid until the returned Task completes.</param>
        public static void SetEraseObjectHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Func<TKey, Task> asyncCallback)
        {
            lock (_eraseObjectRegistrations)
            {
                cache.EraseObjectCallback = asyncCallback;
                var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
                _eraseObjectRegistrations[key] = cache;
            }

            // For asynchronous callback, use pattern of waiting to register with server, which is not always quick.
            cache.Store.RegisterForEventHandling(cache.Id, cache.Name);
        }

        /// <summary>
        /// Gets or sets a method that removes objects from a backing data store.
        /// </summary>
        /// <param name="cache">The Cache whose erase object handler to set.</param>
        /// <param name="callback">The method which should erase an object. The object is not removed
        /// from the grid until the method returns.</param>
        public static void SetEraseObjectHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Action<TKey> callback)
        {
            Func<TKey, Task> asyncCallback =
                (TKey key) => { callback(key); return Task.CompletedTask; };
            SetEraseObjectHandler(cache, asyncCallback);
        }

        /// <summary>
        /// Gets or sets a method that receives user-defined events posted on a cache.
        /// </summary>
        /// <param name="cache">The Cache whose posted event handler to set.</param>
        /// <param name="asyncCallback">The method to invoke when an event is posted to an object in the cache.</param>
        public static void SetPostedEventHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Func<TKey, EventPayload, Task> asyncCallback)
        {
            lock (_postEventHandlerRegistrations)
            {
                cache.PostedEventCallback = asyncCallback;
                var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
                _postEventHandlerRegistrations[key] = cache;
            }

            // For asynchronous callback, use pattern of waiting to register with server, which is not always quick.
            cache.Store.RegisterForEventHandling(cache.Id, cache.Name);
        }

        /// <summary>
        /// Gets or sets a method that receives user-defined events posted on a cache.
        /// </summary>
        /// <param name="cache">The Cache whose posted event handler to set.</param>
        /// <param name="callback">The method to invoke when an event is posted to an object in the cache.</param>
        public static void SetPostedEventHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Action<TKey, EventPayload> callback)
        {
            Func<TKey, EventPayload, Task> asyncCallback =
                (TKey key, EventPayload eventPayload) => { callback(key, eventPayload); return Task.CompletedTask; };
            SetPostedEventHandler(cache, asyncCallback);
        }

        /// <summary>
        /// Gets or sets a method that receives user-defined events posted to a non-existent caches.
        /// </summary>
        /// <param name="igId">The ID of the invocation grid that registers for the events.</param>
        /// <param name="conn">The connection whose posted events are received.</param>
        /// <param name="asyncCallback">The method to invoke for every posted event.</param>
        /// <remarks>
        /// Adding a fire hose post event handler causes IGrid (and its associated GridConnection)
        /// to start receiving notifications for every incoming post event. This can cause a lot of processing
        /// and should only be used when it is worth the cost. If possible, posting specific event for each
        /// cache should be used instead.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)] // At least initially prevent usage from client apps
        public static void SetPostedEventHandler(uint igId, GridConnection conn,
            Func<ObjectKey, EventPayload, Task> asyncCallback)
        {
            lock (_postEventFirehoseRegistrations)
            {
                _postEventFirehoseRegistrations[conn] = asyncCallback;
            }

            conn.Store.RegisterForIGEventHandling(igId);
        }

        /// <summary>
        /// Gets or sets a method that receives user-defined events posted to a non-existent cache.
        /// </summary>
        /// <param name="igId">The ID of the invocation grid that registers for the events.</param>
        /// <param name="conn">The connection whose posted events are received.</param>
        /// <param name="callback">The method to invoke for every posted event.</param>
        /// <remarks>
        /// Adding a fire hose post event handler causes IGrid (and its associated GridConnection)
        /// to start receiving notifications for every incoming post event. This can cause a lot of processing
        /// and should only be used when it is worth the cost. If possible, posting specific event for each
        /// cache should be used instead.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)] // At least initially prevent usage from client apps
        public static void SetPostedEventHandler(uint igId, GridConnection conn,
            Action<ObjectKey, EventPayload> callback)
        {
            Func<ObjectKey, EventPayload, Task> asyncCallback =
                (ObjectKey key, EventPayload eventPayload) => { callback(key, eventPayload); return Task.CompletedTask; };
            SetPostedEventHandler(igId, conn, asyncCallback);
        }

        /// <summary>
        /// Gets or sets a method that will execute one key invokes on the cache.
        /// </summary>
        /// <param name="cache">The Cache to which to set the invoke handler.</param>
        /// <param name="asyncCallback">The method to invoke when a one key invoke is received.</param>
        public static void SetSingleObjectInvokeAsyncHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Func<TKey, SingleObjectInvokeArgs, Task<byte[]>> asyncCallback)
        {
            lock (_singleObjectInvokeRegistrations)
            {
                cache.SingleObjectInvokeCallback = asyncCallback;
                var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
                _singleObjectInvokeRegistrations[key] = cache;
            }

            // For asynchronous callback, use pattern of waiting to register with server, which is not always quick.
            cache.Store.RegisterForEventHandling(cache.Id, cache.Name);
        }

        /// <summary>
        /// Gets or sets a method that will execute one key invokes on the cache.
        /// </summary>
        /// <param name="cache">The Cache to which to set the invoke handler.</param>
        /// <param name="callback">The method to invoke when a one key invoke is received.</param>
        public static void SetSingleObjectInvokeHandler<TKey, TValue>(Cache<TKey, TValue> cache,
            Func<TKey, SingleObjectInvokeArgs, byte[]> callback)
        {
            Func<TKey, SingleObjectInvokeArgs, Task<byte[]>> asyncCallback =
                (TKey key, SingleObjectInvokeArgs invokeArgs) => Task.FromResult(callback(key, invokeArgs));
            SetSingleObjectInvokeAsyncHandler(cache, asyncCallback);
        }

        /// <summary>
        /// Gets or sets a method that will execute an Invoke operation on the cache.
        /// </summary>
        /// <param name="cache">The Cache to which to set the invoke handler.</param>
        /// <param name="operationId">The ID of the handler.  The ID is a hierarchical path consisted of strings delimited by periods: '.' .</param>
        /// <param name="handler">The method to invoke when a one key invoke is received.</param>
        /// <exception cref="ArgumentNullException">null passed for <paramref name="handler"/></exception>
        /// <exception cref="ArgumentException"><paramref name="cache"/> is already registered with a different instance.</exception>
        public static void SetInvokeHandler<TKey, TValue>(Cache<TKey, TValue> cache, string operationId,
                                                            InvokeHandler<TKey, TValue> handler)
        {
            if (cache == null)
                throw new ArgumentNullException(nameof(cache));
            if (operationId == null)
                throw new ArgumentNullException(nameof(operationId));
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            var key = new EventRegistrationKey(cache.Store.GridConnection, cache.Id);
            lock (_invokeRegistrations)
            {
                if (_invokeRegistrations.TryGetValue(key, out Cache setCache))
                {
                    // Throw an exception if someone tries to set an invocation handler twice using two different instances of Cache
                    if (!ReferenceEquals(cache, setCache))
                        throw new ArgumentException(
                            "Another Cache instance with the same name is already registered to receive events. Use that same instance instead.", nameof(cache));
                }
                else
                    _invokeRegistrations[key] = cache;
            }

            cache.SetInvokeHandler(operationId, handler);

            // For asynchronous callback, use pattern of waiting to register with server, which is not always quick.
            cache.Store.RegisterForEventHandling(cache.Id, cache.Name);
        }

        /// <summary>
        /// Gets or sets a method that will execute an Invoke operation on the cache.
        /// </summary>
        /// <param name="cache">The Cache to which to set the invoke handler.</param>
        /// <param name="handler">An eval <see cref="InvokeHandler{TKey, TValue}"/> with an operation id generated from the handler class name.</param>
        /// <exception cref="ArgumentNullException">null passed for <paramref name="handler"/></exception>
        /// <exception cref="ArgumentException"><paramref name="cache"/> is already registered with a different instance.</exception>
        public static void SetInvokeHandler<TKey, TValue>(Cache<TKey, TValue> cache, InvokeHandler<TKey, TValue> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            Type handlerType = handler.GetType();
            SetInvokeHandler(cache, handlerType.Name, handler);
        }
    }
}
