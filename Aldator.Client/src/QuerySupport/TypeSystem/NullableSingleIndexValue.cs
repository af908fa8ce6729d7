/*
 * Adapts an optional float to the index-value blob encoding. It reports the single-precision type
 * code and a length of four bytes, or zero when null. A present value is placed in a BlobUnion and
 * handed to ConversionHelpers, with a synchronous and an asynchronous write.
 */
namespace Aldator.Client.QuerySupport.TypeSystem
{
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class NullableSingleIndexValue : NullableIndexValue<float>
    {
        public NullableSingleIndexValue(float? value) : base(value) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.SINGLE_TC;

        /// <summary>
        /// A null value reports length zero, which matches the write methods: they return before
        /// emitting anything for null.
        /// </summary>
        private protected override int LengthOfBlobValue => !IsNull ? sizeof(float) : 0;

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull) { return; }

            BlobUnion blob = new()
            {
                singleValue = Value.Value
            };

            ConversionHelpers.Write(stream, ref blob, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull) { return Task.CompletedTask; }

            BlobUnion blob = new()
            {
                singleValue = Value.Value
            };

            return ConversionHelpers.WriteAsync(stream, blob, LengthOfBlobValue, cancellationToken);
        }
    }
}
