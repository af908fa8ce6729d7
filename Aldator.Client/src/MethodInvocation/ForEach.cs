/*
 * Runs a per-key evaluation, supplied by a subclass, over keys that arrive in batches through a
 * dataflow pipeline, then reports the outcome to the cache store. StartEvals links several
 * ActionBlocks that each hold one batch to the shared key pipeline, so batches spread to whichever
 * worker is free. It waits for all of them, then passes success and failure totals to
 * CompleteInvoke. ActionCallback turns each raw ObjectKey into a typed key, calls Evaluate, and
 * records the result in one SuccessCounter shared by every worker. Merge events are refused.
 */
using System;
using System.Text;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Aldator.Client.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Logging;

namespace Aldator.Client.MethodInvocation
{
    public abstract class ForEach<TKey,TValue> : InvokeHandler<TKey,TValue>
    {
        /// <summary>
        /// Called once per decoded key, possibly from several workers at the same time; an
        /// exception thrown here counts as a failure for that key only and does not stop the rest
        /// of the batch.
        /// </summary>
        public abstract void Evaluate(TKey key, OperationContext<TKey,TValue> context);

        internal override void StartEvals(
            InvokeEventContext invokeEventContext, InvokeOperationArgs invokeArgs, Cache<TKey, TValue> cache, ILogger logger) {
            // The work runs on a separate task whose handle is discarded, so StartEvals returns at
            // once; results reach the caller only through the log and the counts passed to
            // CompleteInvoke.
            _ = Task.Factory.StartNew(() => {
                try {
                    SuccessCounter successCounter = new SuccessCounter();
                    var blockLinkOptions = new DataflowLinkOptions {
                        PropagateCompletion = true,
                    };
                    // With a capacity of one, a block already holding a batch declines further
                    // offers, so the pipeline hands the next batch to another linked block; each
                    // block runs one batch at a time, so parallelism equals the number of blocks.
                    var actionBlockOptions = new ExecutionDataflowBlockOptions {
                        BoundedCapacity = 1,
                        EnsureOrdered = false,
                        SingleProducerConstrained = true,
                    };
                    int maxDegreeOfParallelism = Environment.ProcessorCount;
                    // With a debugger attached only one worker block is created, so keys are
                    // evaluated strictly one after another.
                    if (System.Diagnostics.Debugger.IsAttached) {
                        maxDegreeOfParallelism = 1;
                    }
                    var actionBlockCompletionTasks = new Task[maxDegreeOfParallelism];
                    // setup parallel eval worker tasks
                    for (int i = 0; i < actionBlockCompletionTasks.Length; i++) {
                        var actionBlock = new ActionBlock<ObjectKey[]>(keys => {
                            ActionCallback(keys, cache, invokeEventContext.VersionsSupplied, successCounter, logger, invokeEventContext.CancellationToken);
                        }, actionBlockOptions);
                        // PropagateCompletion lets the pipeline's completion reach every linked
                        // block; without it the WaitAll below would never return.
                        invokeEventContext.EvalKeyPipeline.LinkTo(actionBlock, blockLinkOptions);
                        actionBlockCompletionTasks[i] = actionBlock.Completion;
                    }
                    // wait for completion of eval pipeline
                    Task.WaitAll(actionBlockCompletionTasks);
                    // Reached only when every block completed without fault or cancellation;
                    // otherwise WaitAll throws into the catch below and CompleteInvoke is skipped.
                    // The collected exception text is stored as UTF-8 without a byte order mark.
                    if (successCounter.FailureCount > 0) {
                        var encoding = new UTF8Encoding(false);
                        invokeEventContext.ErrorData = encoding.GetBytes(successCounter.ExceptionContent);
                    }
                    _ = cache.Store.CompleteInvoke(invokeEventContext, successCounter.SuccessCount, successCounter.FailureCount);
                } catch (Exception ex) {
                    logger.LogError(ex, "Unhandled exception thrown from eval pipeline.");
                }
            });
        }

        /// <summary>
        /// Decodes and evaluates each key of one batch in order on the calling worker; per-key
        /// failures are logged and counted, and the loop moves on to the next key.
        /// </summary>
        internal void ActionCallback(
            ObjectKey[] keys, Cache<TKey, TValue> cache, bool versionsSupplied,
            SuccessCounter successCounter, ILogger logger, CancellationToken ct) {
            foreach (var key in keys) {
                try {
                    VersionToken token = VersionToken.Empty;
                    ObjectKey uppercaseKey = key;
                    // For versioned input, the version token comes from the key's AppId, and the
                    // key is rebuilt from its fast-read form using the cache's Id before decoding.
                    if (versionsSupplied) {
                        token = new VersionToken(key.AppId);
                        uppercaseKey = ObjectKey.FromFastReadKey(key, cache.Id);
                    }
                    TKey typedKey;
                    if (cache.KeyEncoder.IsStringEncoder) {
                        // The double cast succeeds only when TKey is string; any other TKey throws
                        // InvalidCastException, which the catch records as a failure. A null key
                        // string skips the key without counting it as success or failure.
                        typedKey = (TKey)(object)cache.KeyEncoder.GetKeystring(uppercaseKey, cache.Store);
                        if (typedKey is null) continue;
                    } else {
                        typedKey = cache.KeyEncoder.FromBytes(uppercaseKey.ManagedKeyBytes);
                    }
                    // Each key gets its own context, so nothing set during one evaluation carries
                    // over to the next.
                    var context = new OperationContext<TKey,TValue>(cache, ct, token);
                    this.Evaluate(typedKey, context);
                    _ = successCounter.IncrementSuccessCount();
                } catch (Exception ex) {
                    logger.LogError(ex, "Unhandled exception thrown from eval callback for {Key}", key);
                    successCounter.IncrementFailCount(ex);
                    continue;
                }
            }
        }

        internal override void StartMerge(InvokeEventContext invokeEventContext, Cache<TKey, TValue> cache, ILogger logger) {
            // Always throws, so this handler type can only take part in eval events.
            throw new NotSupportedException("Merge event received, but InvokeHandlers derived from Aldator.Client.MethodInvocation.ForEach do not implement merge logic.");
        }

    }
}
