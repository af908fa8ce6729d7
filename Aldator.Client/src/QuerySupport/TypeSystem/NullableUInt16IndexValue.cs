/*
 * Adapts an optional ushort to the index-value blob encoding. It reports the UINT16 type code and
 * a two-byte length, or zero for null. Both write paths put the value into the uint16Value member
 * of a BlobUnion and pass that union, with the length, to ConversionHelpers.
 */
namespace Aldator.Client.QuerySupport.TypeSystem
{
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class NullableUInt16IndexValue : NullableIndexValue<ushort>
    {
        public NullableUInt16IndexValue(ushort? value) : base(value) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.UINT16_TC;

        private protected override int LengthOfBlobValue => !IsNull ? sizeof(ushort) : 0;

        private protected override void WriteBlobUnion(Stream stream)
        {
            // The early return means a null value writes no bytes and never reads Value.Value.
            if (IsNull) { return; }

            BlobUnion blob = new()
            {
                uint16Value = Value.Value
            };

            ConversionHelpers.Write(stream, ref blob, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull) { return Task.CompletedTask; }

            BlobUnion blob = new()
            {
                uint16Value = Value.Value
            };

            return ConversionHelpers.WriteAsync(stream, blob, LengthOfBlobValue, cancellationToken);
        }
    }
}
