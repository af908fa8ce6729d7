using System.Runtime.InteropServices;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// Payload of one blob value: every field starts at offset 0, and only the leading bytes of
    /// the field in use are sent. bool and char are kept in the byte and ushort fields so the union
    /// stays blittable and marshals as raw memory.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct BlobUnion
    {
        [FieldOffset(0)] public byte byteValue;
        [FieldOffset(0)] public sbyte sbyteValue;
        [FieldOffset(0)] public short int16Value;
        [FieldOffset(0)] public ushort uint16Value;
        [FieldOffset(0)] public int int32Value;
        [FieldOffset(0)] public uint uint32Value;
        [FieldOffset(0)] public long int64Value;
        [FieldOffset(0)] public ulong uint64Value;
        [FieldOffset(0)] public float singleValue;
        [FieldOffset(0)] public double doubleValue;
        [FieldOffset(0)] public long datetimeValue;
        [FieldOffset(0)] public ComparableDecimalValue decimalValue;
        [FieldOffset(0)] public ComparableGuidValue guidValue;

        public bool boolValue { get => byteValue != 0; set => byteValue = value ? (byte)1 : (byte)0; }

        public char charValue { get => (char)uint16Value; set => uint16Value = value; }
    }
}
