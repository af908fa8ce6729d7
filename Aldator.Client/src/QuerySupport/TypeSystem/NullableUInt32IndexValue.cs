/*
 * Adapts an optional uint to the index-value blob encoding. It reports the UINT32 type code and a
 * four-byte length, or zero when null. It writes through ConversionHelpers from a BlobUnion whose
 * uint32Value member holds the value.
 */
namespace Aldator.Client.QuerySupport.TypeSystem
{
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class NullableUInt32IndexValue : NullableIndexValue<uint>
    {
        public NullableUInt32IndexValue(uint? value) : base(value) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.UINT32_TC;

        private protected override int LengthOfBlobValue => !IsNull ? sizeof(uint) : 0;

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull) { return; }

            BlobUnion blob = new()
            {
                uint32Value = Value.Value
            };

            ConversionHelpers.Write(stream, ref blob, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull) { return Task.CompletedTask; }

            BlobUnion blob = new()
            {
                uint32Value = Value.Value
            };

            // Unlike the synchronous path, the union is passed by value rather than by ref. The
            // helper's task is returned directly, without awaiting it here.
            return ConversionHelpers.WriteAsync(stream, blob, LengthOfBlobValue, cancellationToken);
        }
    }
}
