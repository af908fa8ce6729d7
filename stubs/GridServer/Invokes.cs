// Stand-in for the grid server, for tests and local runs: invoke requests. Queries and counts are
// answered from the store; invokes, single-object invokes, posted events and invoke-once go as
// events to the client that registered for the cache or invocation grid, and the caller's reply
// waits for that client's InvokeDone/SmiDone.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;

namespace GridServer
{
    internal sealed class PendingInvoke
    {
        public readonly TaskCompletionSource Done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Outstanding;
        public uint SuccessCount;
        public uint FailureCount;
        public byte[] Result;

        public void Finish(uint success, uint failure, byte[] result)
        {
            lock (this)
            {
                SuccessCount += success;
                FailureCount += failure;
                Result ??= result;
                if (--Outstanding == 0)
                    Done.TrySetResult();
            }
        }
    }

    internal static class Invokes
    {
        private const uint IndexOpQuery = 1, IndexOpInvoke = 2, IndexOpInvokeOneKey = 3, IndexOpCount = 4;
        private const uint PostEventAppId = 0x40000001;     // AsyncResponse reads an eval of this app as a posted event

        private static readonly ConcurrentDictionary<ulong, PendingInvoke> s_pending = new ConcurrentDictionary<ulong, PendingInvoke>();
        private static long s_lastId;

        // Returns the reply's return code and data.
        public static async Task<(int ReturnCode, byte[] Data)> RunAsync(MessageHeader hdr, IndexHeader ihdr, byte[] querySpec, byte[] inlineParams)
        {
            switch (ihdr.Reserved)
            {
                case IndexOpQuery:
                case IndexOpCount:
                    var keys = QueryEvaluator.Select(ihdr.AppId, querySpec);
                    var list = new MemoryStream();
                    list.Write(new KeyListHeader((uint)keys.Count).Serialize());
                    if (ihdr.Reserved == IndexOpQuery)
                        keys.ForEach(k => list.Write(k.ToByteArray()));
                    return (1, list.ToArray());

                case IndexOpInvoke when ihdr.InvocationGridId == ServerInvocationGrid.Id:
                    var answer = ServerInvocationGrid.Run(ihdr.AppId, inlineParams);
                    var served = new PendingInvoke { Outstanding = 1 };
                    served.Finish(1, 0, answer);
                    return (1, Reply(InvokeContext.InvokeOp.BulkInvoke, served, new InvokeContext(), answer));

                case IndexOpInvoke:
                case IndexOpInvokeOneKey:
                    return await InvokeAsync(hdr, ihdr, querySpec, inlineParams);

                default:
                    return ((int)ReturnCode.ObjectError, null);
            }
        }

        private static async Task<(int, byte[])> InvokeAsync(MessageHeader hdr, IndexHeader ihdr, byte[] querySpec, byte[] inlineParams)
        {
            var id = (ulong)Interlocked.Increment(ref s_lastId);
            var pending = new PendingInvoke();
            var ctx = new InvokeContext
            {
                Code = MessageHeaderCode.InvokeContext,
                LocalDone = 1,      // the handler's counts are the final counts
                Source = new QuerySource { host_id = 0x7F000001 },
                ResultsKey = NewKey(),
                ExceptionsKey = NewKey(),
                SmiData = id,
            };
            var singleObject = ihdr.Reserved == IndexOpInvokeOneKey;
            var code = ExpirationCodes.STOR_EXP_INV_EVAL;
            var eventKey = ctx.ResultsKey;
            ObjectKey[] keys = null;
            List<EventChannel> targets;
            bool everyTarget = false;

            if (singleObject)
            {
                eventKey = hdr.Key;
                targets = Events.AppChannels(hdr.Key.AppId);
                if (ihdr.RequestSpecial == 2)
                {
                    // Posted event: also offered to the invocation grid's fire hose handlers.
                    targets.AddRange(Events.IgChannels(ihdr.InvocationGridId).Except(targets));
                    ihdr.AppId = PostEventAppId;
                    ihdr.RequestSpecial = 0;
                }
                else
                {
                    code = ExpirationCodes.STOR_EXP_INV_EVAL_ONE_KEY;
                }
            }
            else if (ihdr.AppId == SystemAppIds.Internal)
            {
                // Invoke once: every worker of the invocation grid evaluates it.
                targets = Events.IgChannels(ihdr.InvocationGridId);
                everyTarget = true;
            }
            else
            {
                // Invoke over the cache's objects; the keys carry their versions in the app id field.
                targets = Events.AppChannels(ihdr.AppId);
                keys = QueryEvaluator.Select(ihdr.AppId, querySpec, withVersions: true).ToArray();
                if (keys.Length == 0)
                    return (1, Reply(InvokeContext.InvokeOp.BulkInvoke, pending, ctx, null));
            }

            ctx.NumKeys = (uint)(keys?.Length ?? 0);
            ctx.ReqHdr = ihdr;
            var ev = new GridEvent(eventKey, code) { Context = ctx, InlineParams = inlineParams, Keys = keys };
            Action<AsyncEventDiposition> answer = d =>
            {
                if (d != AsyncEventDiposition.InvokeStarted)
                {
                    GridStore.Set(ctx.ExceptionsKey, Encoding.UTF8.GetBytes("No handler registered for this invoke."));
                    pending.Finish(0, 1, null);
                }
            };

            s_pending[id] = pending;
            try
            {
                if (everyTarget && targets.Count > 0)
                {
                    pending.Outstanding = targets.Count;
                    targets.ForEach(t => Events.Deliver(ev, new[] { t }, answer));
                }
                else
                {
                    pending.Outstanding = 1;
                    Events.Deliver(ev, targets, answer);
                }

                var timeout = ihdr.InvokeTimeout == 0 ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(ihdr.InvokeTimeout);
                if (await Task.WhenAny(pending.Done.Task, Task.Delay(timeout)) != pending.Done.Task)
                    return ((int)ReturnCode.Timeout, null);
            }
            finally
            {
                s_pending.TryRemove(id, out _);
            }

            if (!singleObject)
            {
                pending.Result = GridStore.Get(ctx.ResultsKey);
                GridStore.Set(ctx.ResultsKey, null);
            }
            var op = singleObject ? InvokeContext.InvokeOp.SimpleInvoke : InvokeContext.InvokeOp.BulkInvoke;
            return (1, Reply(op, pending, ctx, pending.Result));
        }

        // InvokeDone / SmiDone from the handling client: its counts, and an SMI's result after the context.
        public static void Complete(byte[] data)
        {
            var ctx = InvokeContext.Deserialize(data);
            if (s_pending.TryGetValue(ctx.SmiData, out var pending))
            {
                var result = data.Length > InvokeContext.Size ? data[InvokeContext.Size..] : null;
                pending.Finish(ctx.NumSuccessful, ctx.NumFailed, result);
            }
        }

        private static byte[] Reply(InvokeContext.InvokeOp op, PendingInvoke pending, InvokeContext ctx, byte[] result)
        {
            var reply = new InvokeReply
            {
                Reserved = (uint)op,
                SuccessCount = pending.SuccessCount,
                FailureCount = pending.FailureCount,
                ExceptionsKey = GridStore.Get(ctx.ExceptionsKey) != null ? ctx.ExceptionsKey : ObjectKey.NullKey,
            };
            var bytes = new byte[InvokeReply.Size + (result?.Length ?? 0)];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(reply, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            result?.CopyTo(bytes, InvokeReply.Size);
            return bytes;
        }

        // A fresh key in the grid's internal app for an invoke's result or exceptions object.
        private static ObjectKey NewKey()
        {
            var bytes = new byte[32];
            Guid.NewGuid().ToByteArray().CopyTo(bytes, 0);
            return new ObjectKey(SystemAppIds.Internal, bytes);
        }
    }
}
