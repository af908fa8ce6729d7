/*
 * Pairs a header with a payload union in sequential layout; the length constructor sets no flags,
 * no type code and a default payload, and the copy constructor duplicates both parts.
 */
using System.Runtime.InteropServices;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct BlobValue
    {
        public BlobValueHeader Header;
        public BlobUnion Value;

        public BlobValue(int valueLength)
        {
            Header = new BlobValueHeader(valueLength, BlobValueFlags.None, BlobValueTypeCode.NO_TYPECODE);
            Value  = default(BlobUnion);
        }

        public BlobValue(BlobValue copyFrom)
        {
            Header = copyFrom.Header;
            Value  = copyFrom.Value;
        }
    }
}
