using System;

namespace Aldator.Client.Net
{
    /// <summary>
    /// Options of a put, turned into <see cref="Messaging.Param1PutFlags"/> by PutRequest.
    /// </summary>
    [Flags]
    enum PutFlags
    {
        None = 0,
        ObjMustExist = 0x1,
        ObjMustNotExist = 0x2,
        LockOnCreate = 0x4,
        UpdateLockedObj = 0x8,
        UnlockOnUpdate = 0x10,
        UpdateIfSameVersion = 0x20,
        UpdateTimeout = 0x40,
        UseNoReplicas = 0x80,
        AllocateOnHeap = 0x100
    }
}
