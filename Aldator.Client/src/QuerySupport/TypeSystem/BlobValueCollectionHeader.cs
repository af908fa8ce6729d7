/*
 * Fixed sequential header that precedes a collection of blob values; its marshalled byte size is
 * computed once and kept in the static Size.
 */
using System.Runtime.InteropServices;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct BlobValueCollectionHeader
    {
        public uint                       BlockSize;
        public ushort                     ValueCount;
        public ushort                     Reserved;
        public BlobValueCollectionParameters Parameters;

        public static readonly int Size = Marshal.SizeOf<BlobValueCollectionHeader>();
    }
}
