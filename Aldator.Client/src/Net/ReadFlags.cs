using System;

namespace Aldator.Client.Net
{
    /// <summary>
    /// Options of a read, turned into the bits of <see cref="Messaging.MessageHeader.Param2"/> by ReadRequest.
    /// </summary>
    [Flags]
    enum ReadFlags
    {
        None = 0,
        ReadAndLock = 0x1,
        ForceReadThrough = 0x2,
        RemoteReadThrough = 0x4,
        IsReadThroughPoll = 0x8,
        RemStoreReadThrough = 0x10,
        ReadFromRemoteOnly = 0x20,
        ReadPartitionKeys = 0x40,
        ReadDigitalTwinStats = 0x80,
        ReadEventNotifications = 0x100
    }
}
