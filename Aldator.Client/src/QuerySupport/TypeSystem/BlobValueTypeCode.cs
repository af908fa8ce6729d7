namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// Type code of a blob value. Codes up to 9 are the numeric types a literal may be converted
    /// between; the *_TC names are aliases of the same codes.
    /// </summary>
    internal enum BlobValueTypeCode : byte
    {
        Byte = 0,
        SByte = 1,
        Int16 = 2,
        UInt16 = 3,
        Int32 = 4,
        UInt32 = 5,
        Int64 = 6,
        UInt64 = 7,
        Single = 8,
        Double = 9,
        Boolean = 10,
        Char = 11,
        DateTime = 12,
        Decimal = 13,
        String = 14,
        Bytes = 15,
        Guid = 16,
        SparseBitmap = 17,
        TypeSignature = 18,
        NO_TYPECODE = 0xFF,

        BYTE_TC = Byte,
        SBYTE_TC = SByte,
        INT16_TC = Int16,
        UINT16_TC = UInt16,
        INT32_TC = Int32,
        UINT32_TC = UInt32,
        INT64_TC = Int64,
        UINT64_TC = UInt64,
        SINGLE_TC = Single,
        DOUBLE_TC = Double,
        BOOLEAN_TC = Boolean,
        CHAR_TC = Char,
        DATETIME_TC = DateTime,
        DECIMAL_TC = Decimal,
        GUID_TC = Guid,
        SPARSEBITMAP_TC = SparseBitmap
    }
}
