using Aldator.Client.Net;
using Microsoft.Extensions.Logging;

namespace Aldator.Client.MethodInvocation
{
    /// <summary>
    /// Base of the handlers that run an Invoke operation over a cache's objects.
    /// </summary>
    public abstract class InvokeHandler<TKey, TValue>
    {
        internal abstract void StartEvals(
            InvokeEventContext invokeEventContext, InvokeOperationArgs invokeArgs, Cache<TKey, TValue> cache, ILogger logger);

        internal abstract void StartMerge(InvokeEventContext invokeEventContext, Cache<TKey, TValue> cache, ILogger logger);
    }
}
