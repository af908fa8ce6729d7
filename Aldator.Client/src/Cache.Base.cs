/*
 * Abstract base for a cache that is bound to a Store when constructed and declares internal hooks
 * for expiry, load, store, erase, posted events, invocation, eval and merge, which derived classes
 * implement.
 */
using Aldator.Client.MethodInvocation;
using Aldator.Client.Net;
using System.Threading.Tasks;


namespace Aldator.Client
{
    public abstract class Cache
    {
        internal Store Store { get; }

        /// <summary>
        /// The get-only Store is set here once and cannot change afterward; derived types need
        /// internal access to call this constructor.
        /// </summary>
        internal Cache(Store store) => Store = store;
        internal abstract Task<AsyncEventDiposition> OnExpiredAsync(ObjectKey objKey, EventType eventType);
        internal abstract Task OnLoadObjectAsync(ObjectKey objKey);
        internal abstract Task OnStoreObjectAsync(ObjectKey objKey);
        internal abstract Task OnEraseObjectAsync(ObjectKey objKey);
        internal abstract Task OnPostedEvent(ObjectKey key, EventPayload eventPayload);
        internal abstract Task<byte[]> OnSingleObjectInvoke(ObjectKey key, SingleObjectInvokeArgs invokeArgs);
        internal abstract void OnEval(InvokeEventContext invokeEventContext, InvokeOperationArgs invokeArgs);
        internal abstract void OnMerge(InvokeEventContext invokeEventContext);

    }
}
