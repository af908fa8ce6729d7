/*
 * Adapts an optional ulong to the index-value blob encoding. It reports the UINT64 type code and
 * the value's length, and writes a present value through ConversionHelpers by way of the
 * uint64Value member of a BlobUnion.
 */
namespace Aldator.Client.QuerySupport.TypeSystem
{
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class NullableUInt64IndexValue : NullableIndexValue<ulong>
    {
        public NullableUInt64IndexValue(ulong? value) : base(value) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.UINT64_TC;

        /// <summary>
        /// For a non-null value such as 42UL, this is sizeof(ulong), 8 bytes. For null it is 0.
        /// </summary>
        private protected override int LengthOfBlobValue => !IsNull ? sizeof(ulong) : 0;

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull) { return; }

            BlobUnion blob = new()
            {
                uint64Value = Value.Value
            };

            ConversionHelpers.Write(stream, ref blob, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull) { return Task.CompletedTask; }

            BlobUnion blob = new()
            {
                uint64Value = Value.Value
            };

            return ConversionHelpers.WriteAsync(stream, blob, LengthOfBlobValue, cancellationToken);
        }
    }
}
