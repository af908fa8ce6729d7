using System;

namespace Aldator.Client.Net
{
    /// <summary>
    /// Options of a remove.
    /// </summary>
    [Flags]
    enum RemoveFlags
    {
        None = 0,
        RemoveLocked = 0x1,
        RemoveIfSameVersion = 0x2
    }
}
