/*
 * Wraps a deserialized InvokeContext together with the event type it arrived as. Most properties
 * are read-only views over the held struct or its request header. Result key, inline and error
 * data, server epoch and eval pipeline are plain settable slots filled by callers. The constructor
 * turns the header's timeout, given in seconds, into a cancellation token. NumSuccessful and
 * NumFailed write into the private struct, so later reads of the InvokeContext property return a
 * copy carrying those counts.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks.Dataflow;

namespace Aldator.Client.Net
{
    // Wrapper class for InvokeContext parsed from wire format
    internal class InvokeEventContext
    {
        private InvokeContext _invokeContext;

        public InvokeEventContext(InvokeContext invokeContext, EventType eventType)
        {
            _invokeContext = invokeContext;
            EventType = eventType;
            // A zero timeout means no limit, so the token can never be cancelled.
            if (invokeContext.ReqHdr.InvokeTimeout == 0)
            {
                CancellationToken = CancellationToken.None;
            }
            else
            {
                // The source's timer starts here, so the timeout counts from when the event object
                // is built. For example, InvokeTimeout 30 cancels the token 30 seconds later.
                CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(invokeContext.ReqHdr.InvokeTimeout));
                CancellationToken = cts.Token;
            }
        }
        public InvokeContext InvokeContext
        {
            get
            {
                return _invokeContext;
            }
        }

        public EventType EventType { get; set; }
        public uint ServerEpoch { get; set; }
        public uint AppId { get { return InvokeContext.ReqHdr.AppId; } }
        public ulong InvokeOp { get { return InvokeContext.ReqHdr.InvokeOp; } }
        public ulong MergeOp { get { return InvokeContext.ReqHdr.MergeOp; } }
        public int NumKeys { get { return (int)InvokeContext.NumKeys; } }
        public TimeSpan Timeout { get { return TimeSpan.FromSeconds(InvokeContext.ReqHdr.InvokeTimeout); } }
        public IPAddress ServerIp
        {
            get
            {
                // Reserved2 holds an IPv4 address as a host-order integer, and IPAddress(long)
                // expects network order. For example, 0xC0A80001 becomes 0x0100A8C0 on a
                // little-endian machine, which the constructor reads as 192.168.0.1. The uint cast
                // keeps the widened value from going negative.
                return new IPAddress((uint)IPAddress.HostToNetworkOrder((int)InvokeContext.ReqHdr.Reserved2));
            }
        }

        public IPAddress SourceIp
        {
            get
            {
                // Same conversion as ServerIp, applied to the source's host id.
                return new IPAddress((uint)IPAddress.HostToNetworkOrder((int)InvokeContext.Source.host_id));
            }
        }

        public InvokeParamType InvokeParamType
        {
            get { return InvokeContext.ReqHdr.InvokeParamType; }
        }

        public ObjectKey ParamsKey
        {
            get 
            {
                // Merge events always use the header's ParamsKey. Other events have a key only for
                // object parameters, because immediate and inline data is not stored under one.
                if (EventType == EventType.InvokeMerge ||
                    EventType == EventType.InvokeOnceMerge)
                {
                    return InvokeContext.ReqHdr.ParamsKey;
                }
                else
                {
                    switch (InvokeContext.ReqHdr.InvokeParamType)
                    {
                        case InvokeParamType.Object:
                            return InvokeContext.ReqHdr.ParamsKey;
                        case InvokeParamType.Immediate:
                            throw new InvalidOperationException("parameter data is immediate");
                        case InvokeParamType.Inline:
                            throw new InvalidOperationException("parameter data is inline");
                        default:
                            throw new NotImplementedException("unexpected InvokeParamType");
                    }
                }
            }
        }

        public ObjectKey ResultKey { get; set; }
        public ObjectKey ExceptionsKey { get { return InvokeContext.ExceptionsKey; } }
        public bool RequestSpecial { get { return (InvokeContext.ReqHdr.RequestSpecial != 0); } }

        public byte[] InlineParamsData { get; set; }
        public byte[] InlineResultData { get; set; }
        public byte[] ErrorData { get; set; }

        public bool VersionsSupplied
        {
            get
            {
                // Version numbers count only for eval events that also set the header flag.
                if (EventType == EventType.InvokeEval &&
                    InvokeContext.ReqHdr.RequestVersionNumber != 0)
                    return true;

                return false;
            }
        }
        public IPropagatorBlock<ObjectKey, ObjectKey[]> EvalKeyPipeline { get; set; }
        public bool LocalDone { get { return (InvokeContext.LocalDone != 0) ? true : false; } }
        /// <summary>
        /// Setters write the backing field because InvokeContext returns a struct copy, and
        /// assigning through that copy would be lost.
        /// </summary>
        public int NumSuccessful { get { return (int)InvokeContext.NumSuccessful; } set { _invokeContext.NumSuccessful = (uint)value; } }
        public int NumFailed { get { return (int)InvokeContext.NumFailed; } set { _invokeContext.NumFailed = (uint)value; } }
        public CancellationToken CancellationToken { get; set; }

    }
}
