/*
 * A fixed-size block listing up to 8 remote store names as ASCII, after three uint fields. Each
 * name sits in its own 80-byte slot (79 bytes of text plus room for a terminating zero).
 * FromStringList fills the block from strings after validating them, leaving Reserved and
 * QueryCount at zero. Serialize and Deserialize copy the raw struct bytes through pinned arrays
 * with the marshaller, in the same way MessageHeader does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Aldator.Client.Net.Messaging
{
    internal unsafe struct RemoteStoresDescriptor
    {
        public static readonly int Size = Marshal.SizeOf<RemoteStoresDescriptor>();

        public uint Reserved;
        public uint QueryCount;
        public uint StoreCount;

        /// <summary>
        /// 8 slots of 80 bytes, 640 bytes in all; slot i begins at byte i * 80.
        /// </summary>
        public fixed byte StoreList[8 * (79 + 1)];

        public static RemoteStoresDescriptor FromStringList(IList<string> storeNames)
        {
            if (storeNames.Count > 8)
            {
                throw new ArgumentOutOfRangeException(nameof(storeNames), storeNames.Count, "At most 8 remote stores can be specified.");
            }

            var result = new RemoteStoresDescriptor();
            result.StoreCount = (uint)storeNames.Count;

            for (int i = 0; i < storeNames.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(storeNames[i]))
                {
                    throw new ArgumentException($"Element {i} of remote store name list is null or empty.", nameof(storeNames));
                }

                // Encoding.ASCII turns each non-ASCII character into '?', so such names are sent
                // altered rather than rejected.
                var storeNameBytes = Encoding.ASCII.GetBytes(storeNames[i]);
                // The 79-byte limit leaves at least one zero after each name: a 79-byte name fills
                // bytes 0 to 78 of its slot, and byte 79 stays zero.
                if (storeNameBytes.Length > 79)
                {
                    throw new ArgumentException($"Length of item {i} in remote store name list exceeds 79 bytes after ASCII encoding.", nameof(storeNames));
                }

                // The descriptor is a local variable, so its fixed buffer can be addressed
                // directly without a fixed statement.
                var buff = result.StoreList + (i * (79 + 1));
                fixed (byte* sb = storeNameBytes)
                {
                    int k = 0;
                    for (; k < storeNameBytes.Length; k++)
                    {
                        *(buff + k) = *(sb + k);
                    }

                    // The rest of the slot is zeroed; slots past the last name keep the zeros from
                    // default initialization.
                    for (; k < (79 + 1); k++)
                    {
                        *(buff + k) = 0;
                    }
                }
            }

            return result;
        }

        public static byte[] Serialize(RemoteStoresDescriptor val)
        {
            var bytesOut = new byte[Size];

            var buff = new GCHandle();
            try
            {
                buff = GCHandle.Alloc(bytesOut, GCHandleType.Pinned);
                Marshal.StructureToPtr(val, buff.AddrOfPinnedObject(), false);
                // Returning inside try still runs the finally block, so the handle is freed before
                // the caller gets the array.
                return bytesOut;
            }
            finally
            {
                if (buff.IsAllocated)
                {
                    buff.Free();
                }
            }
        }

        public static RemoteStoresDescriptor Deserialize(byte[] data)
        {
            // Longer arrays are accepted and only their first Size bytes are read.
            if (data.Length < Size)
            {
                throw new ArgumentException(
                    $"Data length {data.Length} is less than minimum size of {Size} bytes.", nameof(data));
            }

            var buff = new GCHandle();
            try
            {
                buff = GCHandle.Alloc(data, GCHandleType.Pinned);
                return Marshal.PtrToStructure<RemoteStoresDescriptor>(buff.AddrOfPinnedObject());
            }
            finally
            {
                if (buff.IsAllocated)
                {
                    buff.Free();
                }
            }
        }
    }
}
