using System;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Options of a put request, carried in <see cref="MessageHeader.Param1"/>. Bit 0x4000 is
    /// not a member: PutRequest sets it when an <see cref="ExtendedDataHeader"/> follows the header.
    /// </summary>
    [Flags]
    enum Param1PutFlags : uint
    {
        None = 0,
        UpdateOnly = 0x1,
        UpdateIfExists = 0x2,
        LockOnCreate = 0x4,
        UpdateLockedObject = 0x8,
        UnlockOnUpdate = 0x10,
        UpdateIfSameVersion = 0x20,
        UseNoReplicas = 0x40,
        AllocOnHeap = 0x80,
        UseNewAppId = 0x100,
        UseObjectParameters = 0x200,
        AbsoluteTimeout = 0x400,
        UpdateAbsoluteTimeout = 0x800,
        AbsoluteOnRead = 0x1000,
        AllowLRU = 0x2000,
        AllowGeosReplication = 0x8000,
        AllowRemoteAccess = 0x10000,
        RefreshAhead = 0x20000,
        WriteBehind = 0x40000,
        PollForCoherency = 0x80000,
        NotifyForCoherency = 0x100000
    }
}
