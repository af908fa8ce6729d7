/*
 * Holds an index request header and copies it to and from byte arrays. Both directions pin the
 * array and marshal the struct in its declared field order, so the bytes match the field layout
 * below.
 */
using System;
using System.Runtime.InteropServices;

namespace Aldator.Client.Net.Messaging
{
    struct IndexHeader
    {
        /// <summary>
        /// Accepts any buffer at least Size bytes long and writes only the first Size bytes,
        /// leaving anything after them untouched.
        /// </summary>
        public static void Serialize(IndexHeader val, byte[] bytesOut)
        {
            if (bytesOut.Length < Size)
                throw new ArgumentException("buffer too small");

            // Pinning keeps the array from moving while the marshaller writes through its raw
            // address. The handle is freed in finally even if that write throws.
            var pHandle = new GCHandle();
            try
            {
                pHandle = GCHandle.Alloc(bytesOut, GCHandleType.Pinned);
                Marshal.StructureToPtr(val, pHandle.AddrOfPinnedObject(), false);
            }
            finally
            {
                if (pHandle.IsAllocated)
                    pHandle.Free();
            }
        }

        /// <summary>
        /// Unlike Serialize, this requires the buffer to be exactly Size bytes and rejects anything
        /// longer or shorter.
        /// </summary>
        public static IndexHeader Deserialize(byte[] bytes)
        {
            if (bytes.Length != Size)
            {
                throw new ArgumentException("Incorrect buffer size", nameof(bytes));
            }

            var res = new IndexHeader();
            var pHandle = new GCHandle();
            try
            {
                pHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                res = Marshal.PtrToStructure<IndexHeader>(pHandle.AddrOfPinnedObject());
            }
            finally
            {
                if (pHandle.IsAllocated)
                    pHandle.Free();
            }
            return res;
        }

        /// <summary>
        /// As a static field, Size takes no space in the marshalled layout. The instance fields
        /// below define that layout in this order, so moving or retyping one changes the bytes
        /// produced and expected.
        /// </summary>
        public static readonly int Size = Marshal.SizeOf<IndexHeader>();
        public uint Reserved;
        public uint AppId;
        public uint IndexCount;
        public uint Reserved1;
        public ulong InvokeOp;
        public ulong MergeOp;
        public uint InvokeTimeout;
        public uint Reserved2;
        public InvokeParamType InvokeParamType;
        public byte ImmediateQuerySpec;
        public ushort ResultObjectCount;
        public uint Reserved5;
        public ObjectKey ParamsKey;
        public uint InvocationGridId;
        public ushort Reserved3;
        public ushort Reserved4;
        public byte RequestVersionNumber;
        public byte RequestSpecial;
        public ushort Reserved7;
    }
}
