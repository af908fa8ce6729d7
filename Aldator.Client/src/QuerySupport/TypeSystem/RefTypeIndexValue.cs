using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// Base for index values of reference types: nullable, null when the value is null, and sent as
    /// the bytes GetUncachedBytes gives, computed once.
    /// </summary>
    internal abstract class RefTypeIndexValue<T> : TypedIndexValue<T> where T : class
    {
        private byte[] _bytes;

        public RefTypeIndexValue(T value) : base(value) { }

        public override bool IsNullable => true;

        public override bool IsNull => Value == null;

        private protected abstract byte[] GetUncachedBytes();

        private protected byte[] Bytes => IsNull ? Array.Empty<byte>() : (_bytes ??= GetUncachedBytes());

        private protected override int LengthOfBlobValue => Bytes.Length;

        private protected override void WriteBlobUnion(Stream stream) => stream.Write(Bytes, 0, Bytes.Length);

        private protected override Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default)
            => stream.WriteAsync(Bytes, 0, Bytes.Length, cancellationToken);
    }

    internal sealed class StringIndexValue : RefTypeIndexValue<string>
    {
        public StringIndexValue(string value) : base(value) { }

        public StringIndexValue(byte[] bytes, int offset, int count, bool isValueNull)
            : base(isValueNull ? null : ConversionHelpers.ToString(bytes, offset, count)) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.String;

        private protected override byte[] GetUncachedBytes() => Value.GetBytes();
    }

    internal sealed class ByteArrayIndexValue : RefTypeIndexValue<byte[]>
    {
        public ByteArrayIndexValue(byte[] value) : base(value) { }

        public ByteArrayIndexValue(byte[] bytes, int offset, int count, bool isValueNull)
            : base(isValueNull ? null : bytes.CopyFrom(offset, count)) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.Bytes;

        private protected override byte[] GetUncachedBytes() => Value;
    }

    internal sealed class SparseBitmapIndexValue : RefTypeIndexValue<SparseBitmap>
    {
        public SparseBitmapIndexValue(SparseBitmap value) : base(value) { }

        public SparseBitmapIndexValue(byte[] bytes, int offset, int count, bool isValueNull)
            : base(isValueNull ? null : new SparseBitmap(bytes, offset, count)) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.SparseBitmap;

        private protected override byte[] GetUncachedBytes() => Value.ToByteArray();
    }

    internal sealed class TypeSignatureIndexValue : RefTypeIndexValue<TypeSignature>
    {
        public TypeSignatureIndexValue(TypeSignature value) : base(value) { }

        public TypeSignatureIndexValue(byte[] bytes, int offset, int count, bool isValueNull)
            : base(isValueNull ? null : new TypeSignature(bytes.CopyFrom(offset, count))) { }

        public override BlobValueTypeCode TypeCode => BlobValueTypeCode.TypeSignature;

        private protected override byte[] GetUncachedBytes() => Value.ToByteArray();
    }
}
