using System;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    [Flags]
    internal enum BlobValueFlags : ushort
    {
        None = 0,
        IsNull = 0x0001,
        IsNullable = 0x0002
    }
}
