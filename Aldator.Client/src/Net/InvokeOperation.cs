namespace Aldator.Client.Net
{
    /// <summary>
    /// Kind of an invoke request; InvokeRequest turns it into the index operation of the <see cref="Messaging.IndexHeader"/>.
    /// </summary>
    enum InvokeOperation
    {
        Query,
        Count,
        QueryFilter,
        PMI,
        SMI,
        PostEvent,
        InvokeOnce,
        GetNamespaceInfo
    }
}
