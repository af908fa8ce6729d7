/*
 * Non-nullable index values are held in sealed classes for the numeric, bool, char, DateTime,
 * decimal and Guid types. Each wraps a T and supplies its BlobValueTypeCode, its fixed byte length
 * and how to write itself. A value comes in either through a typed constructor or through a
 * constructor that decodes bytes at an offset. It goes out through WriteBlobUnion or its async
 * counterpart, which put Value, or a form derived from it, into one field of a BlobUnion and pass
 * that union to ConversionHelpers with LengthOfBlobValue as the length. Equality, hashing,
 * ordering and formatting are inherited from TypedIndexValue<T>, so the classes differ only in
 * encoding.
 */
using System;

using System.IO;
using System.Runtime.InteropServices;

using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// Common base for struct values. A struct Value can never be null, so both null flags are
    /// fixed to false, and the inherited ToString and GetHashCode always use Value itself.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal abstract class ValueTypeIndexValue<T> : TypedIndexValue<T> where T : struct {
        public ValueTypeIndexValue(T value) : base(value) { }

        [ExcludeFromCodeCoverage]
        public override bool IsNullable { get { return false; } }

        [ExcludeFromCodeCoverage]
        public override bool IsNull { get { return false; } }

    }

    [ExcludeFromCodeCoverage]
    internal sealed class BoolIndexValue : ValueTypeIndexValue<bool>
    {
        public BoolIndexValue(bool value) : base(value) { }

        /// <summary>
        /// BitConverter.ToBoolean yields true for any nonzero byte, so 0x02 reads back as true.
        /// Neither count nor isValueNull is consulted by this constructor or by its siblings below.
        /// </summary>
        public BoolIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                                base(BitConverter.ToBoolean(bytes, offset)) { }

        /// <summary>
        /// The type code sent with the value identifies which class the bytes belong to, so it must
        /// match the class used to decode them.
        /// </summary>
        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.BOOLEAN_TC; } }


        /// <summary>
        /// A bool occupies one byte, since sizeof(bool) is 1.
        /// </summary>
        private protected override Int32 LengthOfBlobValue { get { return sizeof(Boolean); } }

        /// <summary>
        /// Sets only the boolean field of a fresh BlobUnion and passes it by reference to
        /// ConversionHelpers.Write along with the one-byte length. Every sibling class follows this
        /// pattern with its own field and length.
        /// </summary>
        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { boolValue = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        /// <summary>
        /// Uses the same encoding as WriteBlobUnion, but the union is passed by value and the Task
        /// from ConversionHelpers.WriteAsync is returned without an await here. Completion and any
        /// failure therefore surface only through that Task.
        /// </summary>
        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { boolValue = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class ByteIndexValue : ValueTypeIndexValue<Byte>
    {
        public ByteIndexValue(Byte value) : base(value) { }

        /// <summary>
        /// Takes the byte at offset unchanged; byte order plays no part for a single byte.
        /// </summary>
        public ByteIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                              base(bytes[offset]) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.BYTE_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(Byte); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { byteValue = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { byteValue = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class CharIndexValue : ValueTypeIndexValue<char>
    {
        public CharIndexValue(char value) : base(value) { }

        /// <summary>
        /// BitConverter.ToChar reads two bytes from offset in the machine's byte order. For
        /// example, 0x41,0x00 gives 'A' on a little-endian machine. The array must hold at least
        /// offset+2 bytes, or BitConverter throws.
        /// </summary>
        public CharIndexValue(byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                              base(BitConverter.ToChar(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.CHAR_TC; } }

        /// <summary>
        /// Two bytes, because a char is a single UTF-16 code unit.
        /// </summary>
        private protected override Int32 LengthOfBlobValue { get { return sizeof(Char); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { charValue = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { charValue = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    /// <summary>
    /// A DateTime is carried as its Ticks count in an eight-byte Int64 slot.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class DateTimeIndexValue : ValueTypeIndexValue<DateTime>
    {
        public DateTimeIndexValue(DateTime value) : base(value) { }

        /// <summary>
        /// Rebuilding from ticks with new DateTime(long) gives DateTimeKind.Unspecified, whatever
        /// Kind was written. DateTime equality compares ticks only, so a round-tripped value still
        /// equals the original.
        /// </summary>
        public DateTimeIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                                  base(new DateTime(BitConverter.ToInt64(bytes, offset))) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.DATETIME_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(Int64); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            // Only Ticks is stored; the Kind of the DateTime is not written.
            var bu = new BlobUnion { datetimeValue = Value.Ticks };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { datetimeValue = Value.Ticks };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class DecimalIndexValue : ValueTypeIndexValue<Decimal>
    {
        public DecimalIndexValue(Decimal value) : base(value) { }

        /// <summary>
        /// Reads a ComparableDecimalValue struct at offset and casts it to decimal, mirroring the
        /// cast from decimal used when writing.
        /// </summary>
        public DecimalIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                                 base((Decimal)ConversionHelpers.FromBytes<ComparableDecimalValue>(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.DECIMAL_TC; } }

        /// <summary>
        /// The length is the marshalled size of ComparableDecimalValue, not sizeof(decimal),
        /// because the written form is that struct.
        /// </summary>
        private protected override Int32 LengthOfBlobValue { get { return Marshal.SizeOf<ComparableDecimalValue>(); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { decimalValue = (ComparableDecimalValue)Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { decimalValue = (ComparableDecimalValue)Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    /// <summary>
    /// Equality and ordering come from the base class. NaN equals NaN through double.Equals and
    /// sorts below every other value under Comparer&lt;double&gt;.Default, while 0.0 and -0.0
    /// compare equal.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class DoubleIndexValue : ValueTypeIndexValue<Double>
    {
        public DoubleIndexValue(double value) : base(value) { }

        /// <summary>
        /// Reads eight bytes from offset in the machine's byte order.
        /// </summary>
        public DoubleIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                                base(BitConverter.ToDouble(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.DOUBLE_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(Double); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { doubleValue = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { doubleValue = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class Int16IndexValue : ValueTypeIndexValue<Int16>
    {
        public Int16IndexValue(Int16 value) : base(value) { }

        /// <summary>
        /// Reads two bytes in machine byte order. For example, 0x01,0x02 reads as 513 on a
        /// little-endian machine.
        /// </summary>
        public Int16IndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                               base(BitConverter.ToInt16(bytes, offset)) { }
        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.INT16_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(Int16); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { int16Value = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { int16Value = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class Int32IndexValue : ValueTypeIndexValue<Int32>
    {
        public Int32IndexValue(Int32 value) : base(value) { }

        /// <summary>
        /// Reads four bytes from offset. For example, 0xFF,0xFF,0xFF,0xFF reads as -1 in either
        /// byte order.
        /// </summary>
        public Int32IndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                               base(BitConverter.ToInt32(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.INT32_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(Int32); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { int32Value = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { int32Value = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class Int64IndexValue : ValueTypeIndexValue<Int64>
    {
        public Int64IndexValue(Int64 value) : base(value) { }

        /// <summary>
        /// Reads eight bytes from offset in the machine's byte order, the same width used for
        /// DateTime ticks.
        /// </summary>
        public Int64IndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                               base(BitConverter.ToInt64(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.INT64_TC; } }
        private protected override Int32 LengthOfBlobValue { get { return sizeof(Int64); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { int64Value = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { int64Value = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class SByteIndexValue : ValueTypeIndexValue<SByte>
    {
        public SByteIndexValue(SByte value) : base(value) { }

        /// <summary>
        /// The cast reinterprets the raw byte as signed. For example, 0x80 reads as -128 and 0xFF
        /// as -1 in the default unchecked context.
        /// </summary>
        public SByteIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                               base((sbyte)bytes[offset]) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.SBYTE_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(SByte); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { sbyteValue = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { sbyteValue = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class SingleIndexValue : ValueTypeIndexValue<float>
    {
        public SingleIndexValue(float value) : base(value) { }

        /// <summary>
        /// Reads four bytes as a float. NaN compares as it does for double: equal to itself and
        /// lowest in order.
        /// </summary>
        public SingleIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                                base(BitConverter.ToSingle(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.SINGLE_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(float); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { singleValue = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { singleValue = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class UInt16IndexValue : ValueTypeIndexValue<UInt16>
    {
        public UInt16IndexValue(UInt16 value) : base(value) { }

        /// <summary>
        /// Reads two bytes unsigned, so 0xFF,0xFF reads as 65535, where Int16IndexValue would give
        /// -1.
        /// </summary>
        public UInt16IndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                                base(BitConverter.ToUInt16(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.UINT16_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(UInt16); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { uint16Value = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { uint16Value = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class UInt32IndexValue : ValueTypeIndexValue<UInt32>
    {
        public UInt32IndexValue(UInt32 value) : base(value) { }

        /// <summary>
        /// Reads four bytes unsigned, so 0xFF,0xFF,0xFF,0xFF reads as 4294967295.
        /// </summary>
        public UInt32IndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                                base(BitConverter.ToUInt32(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.UINT32_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(UInt32); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { uint32Value = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { uint32Value = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    /// <summary>
    /// Ordering uses Comparer&lt;ulong&gt;.Default, which is unsigned, so values above
    /// long.MaxValue sort after smaller ones instead of being treated as negative.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class UInt64IndexValue : ValueTypeIndexValue<UInt64>
    {
        public UInt64IndexValue(UInt64 value) : base(value) { }

        public UInt64IndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                               base(BitConverter.ToUInt64(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.UINT64_TC; } }

        private protected override Int32 LengthOfBlobValue { get { return sizeof(UInt64); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            var bu = new BlobUnion { uint64Value = Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { uint64Value = Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }

    [ExcludeFromCodeCoverage]
    internal sealed class GuidIndexValue : ValueTypeIndexValue<Guid>
    {
        public GuidIndexValue(System.Guid value) : base(value) { }

        /// <summary>
        /// Reads a ComparableGuidValue struct at offset and casts it back to Guid.
        /// </summary>
        public GuidIndexValue(Byte[] bytes, Int32 offset, Int32 count, Boolean isValueNull) : 
                              base((Guid)ConversionHelpers.FromBytes<ComparableGuidValue>(bytes, offset)) { }

        public override BlobValueTypeCode TypeCode { get { return BlobValueTypeCode.GUID_TC; } }

        /// <summary>
        /// The length comes from Marshal.SizeOf&lt;Guid&gt;(), which is 16 bytes, and that count is
        /// what ConversionHelpers is told to write for the converted value.
        /// </summary>
        private protected override Int32 LengthOfBlobValue { get { return Marshal.SizeOf<System.Guid>(); } }

        private protected override void WriteBlobUnion(Stream stream)
        {
            // Only the written form is a ComparableGuidValue. CompareTo in the base class still
            // orders by Comparer<Guid>.Default on the Guid itself.
            var bu = new BlobUnion { guidValue = (ComparableGuidValue)Value };
            ConversionHelpers.Write(stream, ref bu, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default(CancellationToken))
        {
            var bu = new BlobUnion { guidValue = (ComparableGuidValue)Value };
            return ConversionHelpers.WriteAsync(stream, bu, LengthOfBlobValue, cancellationToken);
        }
    }
}
