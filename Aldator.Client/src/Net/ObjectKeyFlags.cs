using System;

namespace Aldator.Client.Net
{
    /// <summary>
    /// The flags byte of an <see cref="ObjectKey"/> (offset 4).
    /// </summary>
    [Flags]
    enum ObjectKeyFlags : byte
    {
        None = 0,
        UseExtendedId = 0x1,    // all 32 key bytes identify the object, not only the 16-byte object id
        HasKeyString = 0x2,
        TypedKey = 0x4,
        Session = 0x8,
        SelectPartition = 0x10, // object id bytes 0..3 name the partition (region) directly
        HighPriority = 0x20
    }
}
