using Aldator.Client.Net;
using Microsoft.Extensions.Logging;
using System;
using System.Text;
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
            _ = Task.Run(() => Complete(invokeEventContext, () =>
            {
                byte[] result = Evaluate(invokeArgs.Bytes);
                if (result != null)
                {
                    GridConnection.Store.AddOrMerge(invokeEventContext.ResultKey, result, existing => Merge(existing, result),
                        invokeEventContext.Timeout, invokeEventContext.CancellationToken);
                }
            }));
        }

        // Merges the partial result held under the params key into the result object.
        internal void DoMerge(InvokeEventContext invokeEventContext)
        {
            _ = Task.Run(() => Complete(invokeEventContext, () =>
                GridConnection.Store.Merge(invokeEventContext.ResultKey, invokeEventContext.ParamsKey, Merge,
                    invokeEventContext.Timeout, invokeEventContext.CancellationToken)));
        }

        private void Complete(InvokeEventContext invokeEventContext, Action step)
        {
            try
            {
                int failed = 0;
                try
                {
                    step();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Unhandled exception thrown from InvokeOnce handler.");
                    invokeEventContext.ErrorData = new UTF8Encoding(false).GetBytes(ex.ToString());
                    failed = 1;
                }
                GridConnection.Store.CompleteInvoke(invokeEventContext, 1 - failed, failed);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to complete InvokeOnce operation.");
            }
        }
    }
}
