namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// Kind of an inline (TypedKey) key, held in byte 4 of its key bytes.
    /// </summary>
    public enum KeyType : byte
    {
        None = 0,
        Int8 = 1,
        UInt8 = 2,
        Int16 = 3,
        UInt16 = 4,
        Int32 = 5,
        UInt32 = 6,
        Int64 = 7,
        UInt64 = 8,
        Guid = 9,
        ShortString = 10
    }
}
