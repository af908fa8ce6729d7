namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Kind of a message, carried in <see cref="MessageHeader.MessageType"/>. The object access
    /// requests are all answered with AccessReply; every other request has its own reply.
    /// </summary>
    enum MessageType : uint
    {
        // object access requests
        Read = 1,
        Put = 2,
        Remove = 3,
        RemoveAndUnlock = 4,
        Lock = 5,
        Unlock = 6,
        ReadMetadata = 7,
        UpdateMetadata = 8,
        AccessReply = 9,

        GatewayListRequest = 10,
        GatewayListReply = 11,
        HostIpRequest = 12,
        HostIpReply = 13,
        GetMaxClientCacheSizeRequest = 14,
        GetMaxClientCacheSizeReply = 15,
        ClearStoreRequest = 16,
        ClearStoreReply = 17,
        InvokeRequest = 18,
        InvokeReply = 19,
        InvokeDoneRequest = 20,
        InvokeDoneReply = 21,
        SmiDoneRequest = 22,
        SmiDoneReply = 23,
        RegisterEventRequest = 24,
        RegisterEventReply = 25,
        StartEventRequest = 26,
        StartEventReply = 27,
        StopEventRequest = 28,
        StopEventReply = 29,
        AsyncRequest = 30,
        AsyncReply = 31
    }
}
