using Aldator.Client.MethodInvocation;
using Aldator.Client.Net;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Aldator.Client
{
    /// <summary>
    /// Runs event handlers off the event channel, one at a time per object key in arrival order,
    /// and reports each handler's outcome to the grid.
    /// </summary>
    internal abstract class EventHandlerScheduler
    {
        // Last queued handler per key; removed when it finishes with nothing queued behind it.
        private readonly Dictionary<ObjectKey, Task> _tails = new Dictionary<ObjectKey, Task>();

        protected void Enqueue(ObjectKey key, Store store, InvokeEventContext invokeEventContext, Func<Task> handler)
        {
            lock (_tails)
            {
                _tails.TryGetValue(key, out Task tail);
                Task next = (tail ?? Task.CompletedTask)
                    .ContinueWith(_ => RunAsync(store, invokeEventContext, handler), TaskScheduler.Default).Unwrap();
                _tails[key] = next;
                next.ContinueWith(t =>
                {
                    lock (_tails)
                    {
                        if (_tails.TryGetValue(key, out Task current) && current == t)
                        {
                            _tails.Remove(key);
                        }
                    }
                }, TaskScheduler.Default);
            }
        }

        // Also runs the invoke-once handlers (InvokeOnceHandler), which pass their own logger.
        internal static async Task RunAsync(Store store, InvokeEventContext invokeEventContext, Func<Task> handler, ILogger logger = null)
        {
            try
            {
                int failed = 0;
                try
                {
                    await handler().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Unhandled exception thrown from {EventType} handler.", invokeEventContext.EventType);
                    invokeEventContext.ErrorData = new UTF8Encoding(false).GetBytes(ex.ToString());
                    failed = 1;
                }
                store.CompleteInvoke(invokeEventContext, 1 - failed, failed);
            }
            catch (Exception ex)
            {
                (logger ?? GridConnection.LoggerFactory.CreateLogger("Aldator.Client.ServiceEvents"))
                    .LogError(ex, "Failed to complete {EventType} event.", invokeEventContext.EventType);
            }
        }

        protected static async Task<byte[]> ReadParamsAsync(Store store, InvokeEventContext invokeEventContext)
        {
            if (invokeEventContext.InvokeParamType == InvokeParamType.Object)
            {
                return await store.ReadInvokeParamObjectAsync(invokeEventContext, invokeEventContext.CancellationToken).ConfigureAwait(false);
            }
            return invokeEventContext.InlineParamsData;
        }
    }

    /// <summary>
    /// Delivers posted events to the cache's handler and to the connection's fire hose handler.
    /// </summary>
    internal class PostedEventHandlerScheduler : EventHandlerScheduler
    {
        public void Enqueue(GridConnection conn, Cache cache, ObjectKey objKey, InvokeEventContext invokeEventContext,
            Func<ObjectKey, EventPayload, Task> firehoseHandler)
        {
            Enqueue(objKey, conn.Store, invokeEventContext, async () =>
            {
                var payload = new EventPayload(await ReadParamsAsync(conn.Store, invokeEventContext).ConfigureAwait(false));
                if (cache != null)
                {
                    await cache.OnPostedEvent(objKey, payload).ConfigureAwait(false);
                }
                if (firehoseHandler != null)
                {
                    await firehoseHandler(objKey, payload).ConfigureAwait(false);
                }
            });
        }
    }

    /// <summary>
    /// Runs single-object invokes and returns the handler's bytes to the caller.
    /// </summary>
    internal class SingleObjectInvokeHandlerScheduler : EventHandlerScheduler
    {
        public void Enqueue(Cache cache, ObjectKey objKey, InvokeEventContext invokeEventContext)
        {
            Enqueue(objKey, cache.Store, invokeEventContext, async () =>
            {
                var invokeArgs = InvokeOperationArgs.FromRawParamData(await ReadParamsAsync(cache.Store, invokeEventContext).ConfigureAwait(false));
                invokeEventContext.InlineResultData = await cache.OnSingleObjectInvoke(objKey, invokeArgs).ConfigureAwait(false);
            });
        }
    }
}
