/*
 * Concrete nullable index values for ten primitive types, all built the same way: each names its
 * BlobValueTypeCode and reports a payload length of zero when null or the primitive's byte size
 * otherwise. A value is written by setting one field of a fresh BlobUnion and sending only that
 * many leading bytes through the length-limited Stream.Write or WriteAsync helper. A null value
 * writes nothing, and the async variant then returns a completed task without touching the stream.
 * Because the write length is read from LengthOfBlobValue, changing a size there changes how many
 * bytes reach the stream.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    internal sealed class NullableBoolIndexValue : NullableIndexValue<bool>
    {
        public NullableBoolIndexValue(bool? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.BOOLEAN_TC;

        /// <summary>
        /// sizeof(bool) is 1 in C#, so a non-null value sends one byte.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(bool);

        /// <summary>
        /// The IsNull check comes first, so Value!.Value is reached only when a value exists.
        /// </summary>
        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            // Only the first LengthOfBlobValue bytes of the marshalled union are sent; nothing
            // past them reaches the stream.
            var union = new BlobUnion(){boolValue = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        /// <summary>
        /// Returns Task.CompletedTask for null so callers can always await, even though nothing is
        /// written.
        /// </summary>
        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){boolValue = Value!.Value};
            // The union goes by value to the async helper, which marshals it before its first
            // await.
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableByteIndexValue : NullableIndexValue<byte>
    {
        public NullableByteIndexValue(byte? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.BYTE_TC;

        /// <summary>
        /// One byte when present; null gives length 0 and no write.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(byte);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            var union = new BlobUnion(){byteValue = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){byteValue = Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableCharIndexValue : NullableIndexValue<char>
    {
        public NullableCharIndexValue(char? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.CHAR_TC;

        /// <summary>
        /// sizeof(char) is 2, so the value goes out as its 16-bit UTF-16 code unit; 'A' is sent as
        /// two bytes holding 65.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(char);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            var union = new BlobUnion(){charValue = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){charValue = Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableDateTimeIndexValue : NullableIndexValue<DateTime>
    {
        public NullableDateTimeIndexValue(DateTime? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.DATETIME_TC;

        /// <summary>
        /// Length is sizeof(long), 8, because only the Ticks count is stored; the DateTime's Kind
        /// is not written, so equal ticks with different Kind give identical bytes.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(long);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            // Ticks counts 100-nanosecond intervals, so a value one second after DateTime.MinValue
            // writes ticks of 10,000,000.
            var union = new BlobUnion(){datetimeValue = Value!.Value.Ticks};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){datetimeValue = Value!.Value.Ticks};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableDecimalIndexValue : NullableIndexValue<decimal>
    {
        public NullableDecimalIndexValue(decimal? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.DECIMAL_TC;

        /// <summary>
        /// sizeof(decimal) is 16, matching ComparableDecimalValue's two shorts and three uints, so
        /// the whole normalized form is written.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(decimal);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            // The raw decimal is converted first, so the bytes carry the normalized comparable
            // layout rather than the order from decimal.GetBits.
            var union = new BlobUnion(){decimalValue = (ComparableDecimalValue)Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            // This method is not async, so any exception from the conversion is thrown directly to
            // the caller rather than stored in the returned task.
            var union = new BlobUnion(){decimalValue = (ComparableDecimalValue)Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableDoubleIndexValue : NullableIndexValue<double>
    {
        public NullableDoubleIndexValue(double? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.DOUBLE_TC;

        /// <summary>
        /// Eight bytes, the IEEE 754 bits of the double as stored in memory.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(double);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            // NaN and negative zero are written with whatever bits they hold; no bit pattern is
            // rewritten here.
            var union = new BlobUnion(){doubleValue = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){doubleValue = Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableInt16IndexValue : NullableIndexValue<short>
    {
        public NullableInt16IndexValue(short? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.INT16_TC;

        /// <summary>
        /// Two bytes; -1 is sent as two bytes of 0xFF.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(short);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            var union = new BlobUnion(){int16Value = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){int16Value = Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableInt32IndexValue : NullableIndexValue<int>
    {
        public NullableInt32IndexValue(int? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.INT32_TC;

        /// <summary>
        /// Four bytes of the int as laid out in the union.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(int);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            var union = new BlobUnion(){int32Value = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){int32Value = Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableInt64IndexValue : NullableIndexValue<long>
    {
        public NullableInt64IndexValue(long? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.INT64_TC;

        /// <summary>
        /// Eight bytes, the same length the DateTime value uses for its ticks.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(long);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            var union = new BlobUnion(){int64Value = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){int64Value = Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }

    internal sealed class NullableSByteIndexValue : NullableIndexValue<sbyte>
    {
        public NullableSByteIndexValue(sbyte? value) : base(value)
        {
        }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.SBYTE_TC;

        /// <summary>
        /// One byte; -1 is sent as 0xFF.
        /// </summary>
        private protected override int LengthOfBlobValue => IsNull ? 0 : sizeof(sbyte);

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            var union = new BlobUnion(){sbyteValue = Value!.Value};
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion(){sbyteValue = Value!.Value};
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }
}
