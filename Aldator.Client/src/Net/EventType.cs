namespace Aldator.Client.Net
{
    /// <summary>
    /// Kind of an event delivered on an event connection; AsyncResponse derives it from the
    /// reply's expiration code and invoke context.
    /// </summary>
    enum EventType
    {
        Null,
        Timeout,
        LowMemory,
        Dependency,
        InvokeEval,
        InvokeMerge,
        InvokeOneKey,
        InvokeOnceEval,
        InvokeOnceMerge,
        InvokeLog,
        InvokeLogBlock,
        PostEvent,
        PostEventMerge,
        QueryFilter,
        Load,
        Store,
        Erase,
        StopInvocationGrid,
        RefreshInvocationGrid,
        MetaSignalInvocationGrid,
        InvocationGridRunSimulation,
        InvocationGridSimulationRekey,
        InvocationGridStartRecording,
        InvocationGridStopRecording
    }
}
