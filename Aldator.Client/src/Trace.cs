namespace Aldator.Client
{
    /// <summary>
    /// Tracing probes of the client. The probes record nothing; they mark where a trace provider
    /// can be attached.
    /// </summary>
    internal static class Trace
    {
        /// <summary>
        /// The cache operation an access is made for.
        /// </summary>
        internal enum AccessOperation
        {
            Read,
            ReadLocked,
            ReadExclusive,
            ReadOrAdd,
            ReadOrAddExclusive,
            ReadThroughPoll,
            QueryRead,
            Add,
            AddExclusive,
            AddOrUpdate,
            Update,
            UpdateOptimistic,
            UpdateAndRelease,
            UpdateAndRetain,
            Remove,
            RemoveLocked,
            RemoveOptimistic,
            AcquireLock,
            RefreshLock
        }

        internal static readonly TraceLog Log = new TraceLog();

        internal sealed class TraceLog
        {
            public void GetConnectionFromPoolStart(string gatewayIp) { }

            public void GetConnectionFromPoolStop() { }

            public void ConnectionError() { }

            public void GatewaysStale(string gatewayIp) { }

            public void AccessObjectStart(object key, AccessOperation operation) { }

            public void AccessObjectStop(Net.ErrorCode errorCode) { }

            public void InProcCacheRequest(InProc.InProcCacheOutcome outcome) { }

            public void DeserializeStop() { }
        }
    }
}
