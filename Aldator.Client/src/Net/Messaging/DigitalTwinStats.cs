/*
 * Decodes a 16-byte statistics record of two uint fields and one ulong field. It pins the array
 * and marshals the struct from the array's first byte, freeing the pin in finally even when
 * marshalling throws.
 */
using System.Runtime.InteropServices;
namespace Aldator.Client.Net.Messaging
{
    internal struct DigitalTwinStats
    {
        public uint ObjectCount;
        public uint Reserved;
        public ulong TotalBytes;

        public static readonly int Size = Marshal.SizeOf<DigitalTwinStats>();

        /// <summary>
        /// Reads the first Size bytes of the array, so the array must hold at least Size bytes.
        /// </summary>
        public static DigitalTwinStats Deserialize(byte[] bytes)
        {
            var dt = new DigitalTwinStats();

            GCHandle hGCHandle = new GCHandle();
            try
            {
                hGCHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                dt = Marshal.PtrToStructure<DigitalTwinStats>(hGCHandle.AddrOfPinnedObject());
            }
            finally
            {
                if (hGCHandle.IsAllocated)
                {
                    hGCHandle.Free();
                }
            }

            return dt;
        }
    }
}
