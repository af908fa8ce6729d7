using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    internal sealed class NullableGuidIndexValue : NullableIndexValue<Guid>
    {
        public NullableGuidIndexValue(Guid? value) : base(value) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.Guid;

        private protected override int LengthOfBlobValue => IsNull ? 0 : 16;

        private protected override void WriteBlobUnion(Stream stream)
        {
            if (IsNull)
                return;
            var union = new BlobUnion() { guidValue = (ComparableGuidValue)Value!.Value };
            stream.Write(ref union, LengthOfBlobValue);
        }

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (IsNull)
                return Task.CompletedTask;
            var union = new BlobUnion() { guidValue = (ComparableGuidValue)Value!.Value };
            return stream.WriteAsync(union, LengthOfBlobValue, cancellationToken);
        }
    }
}
