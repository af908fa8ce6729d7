/*
 * Sequential header for one blob value, with a private reserved byte; Size holds its marshalled
 * byte size.
 */
using System.Runtime.InteropServices;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct BlobValueHeader
    {
        public uint Length;
        public BlobValueFlags Flags;
        public BlobValueTypeCode TypeCode;
        private byte Reserved;

        /// <summary>
        /// Reserved is always written as zero, and length is stored as a uint.
        /// </summary>
        public BlobValueHeader(int length, BlobValueFlags flags, BlobValueTypeCode typeCode)
        {
            Length   = (uint)length;
            Flags    = flags;
            TypeCode = typeCode;
            Reserved = 0;
        }

        public static int Size = Marshal.SizeOf<BlobValueHeader>();
    }
}
