/*
 * Reads one fixed-size binary record of per-app counters: six uint fields and then two ulong
 * fields, taken in declaration order with BinaryReader. Size comes from Marshal.SizeOf on the
 * default sequential layout, which for these fields is 40 bytes with no padding.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Aldator.Client.Net.Messaging
{
    internal struct AppCountDescriptor
    {
        public uint Appid;
        public uint Count;
        public uint Min;
        public uint Max;
        public uint Reserved;
        public uint QueryCount;
        public ulong Bytes;
        public ulong Reserved2;

        public static readonly int Size = Marshal.SizeOf<AppCountDescriptor>();

        /// <summary>
        /// Reads Size bytes starting at index. The MemoryStream constructor throws
        /// ArgumentException when fewer than Size bytes remain after index.
        /// </summary>
        public static AppCountDescriptor Deserialize(byte[] bytes, int index)
        {
            AppCountDescriptor desc;
            using (var reader = new BinaryReader(new MemoryStream(bytes, index, AppCountDescriptor.Size)))
            {
                // BinaryReader reads little-endian, so the wire order of fields must match the
                // order of these reads exactly.
                desc.Appid = reader.ReadUInt32();
                desc.Count = reader.ReadUInt32();
                desc.Min = reader.ReadUInt32();
                desc.Max = reader.ReadUInt32();
                desc.Reserved = reader.ReadUInt32();
                desc.QueryCount = reader.ReadUInt32();
                desc.Bytes = reader.ReadUInt64();
                desc.Reserved2 = reader.ReadUInt64();
            }

            return desc;
        }
    }
}
