using System;

namespace Aldator.Client.Net
{
    /// <summary>
    /// Details of a successful put.
    /// </summary>
    [Flags]
    enum PutResultFlags
    {
        None = 0,
        ObjCreated = 0x1,
        ObjUpdated = 0x2,
        PutSuccessLocalOnly = 0x4
    }
}
