using Aldator.Client.Net;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Aldator.Client.MethodInvocation
{
    /// <summary>
    /// Handler for an InvokeOnce operation: every invocation grid worker evaluates the parameter
    /// once, and the results are merged pairwise into the one result the caller receives.
    /// </summary>
    public abstract class InvokeOnceHandler
    {
        private readonly ILogger _logger;

        protected InvokeOnceHandler(GridConnection conn, ILogger logger)
        {
            GridConnection = conn ?? throw new ArgumentNullException(nameof(conn));
            _logger = logger;
        }

        internal GridConnection GridConnection { get; }

        /// <summary>
        /// Evaluates the operation on this worker and returns its result.
        /// </summary>
        public abstract byte[] Evaluate(byte[] paramBytes);

        /// <summary>
        /// Combines two results into one.
        /// </summary>
        public abstract byte[] Merge(byte[] result1Bytes, byte[] result2bytes);

        // Runs Evaluate, merges its result into the invoke's result object and reports completion.
        internal void DoEval(InvokeEventContext invokeEventContext, InvokeOperationArgs invokeArgs)
        {
            _ = EventHandlerScheduler.RunAsync(GridConnection.Store, invokeEventContext, () => Task.Run(() =>
            {
                byte[] result = Evaluate(invokeArgs.Bytes);
                if (result != null)
                {
                    GridConnection.Store.AddOrMerge(invokeEventContext.ResultKey, result, existing => Merge(existing, result),
                        invokeEventContext.Timeout, invokeEventContext.CancellationToken);
                }
            }), _logger);
        }

        // Merges the partial result held under the params key into the result object.
        internal void DoMerge(InvokeEventContext invokeEventContext)
        {
            _ = EventHandlerScheduler.RunAsync(GridConnection.Store, invokeEventContext, () => Task.Run(() =>
                GridConnection.Store.Merge(invokeEventContext.ResultKey, invokeEventContext.ParamsKey, Merge,
                    invokeEventContext.Timeout, invokeEventContext.CancellationToken)), _logger);
        }
    }
}
