namespace Aldator.Client.Net
{
    /// <summary>
    /// How the client handled the last event; sent back in the next AsyncRequest (Param1).
    /// </summary>
    enum AsyncEventDiposition : uint
    {
        Null = 0,               // no event handled yet
        NotHandled = 1,
        Save = 2,               // keep the expiring object
        Remove = 3,             // let the expiring object go
        InvokeStarted = 4,
        NoInvokeHandler = 5
    }
}
