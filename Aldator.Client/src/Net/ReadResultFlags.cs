using System;

namespace Aldator.Client.Net
{
    /// <summary>
    /// Details of a successful read or metadata read.
    /// </summary>
    [Flags]
    enum ReadResultFlags
    {
        None = 0,
        DataMayBeStale = 0x1,
        ListIncomplete = 0x2,
        DataIsMmfKey = 0x4
    }
}
