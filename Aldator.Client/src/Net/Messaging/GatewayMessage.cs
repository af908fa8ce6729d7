/*
 * Parses one fixed-size gateway record from a binary stream: a 32-bit magic value that must match,
 * an IPv4 address, a port and a 1024-bit map. A wrong magic value aborts construction with a
 * ProtocolViolationException before any other field is read.
 */
using System.Net;
using System.IO;
using System.Collections;

namespace Aldator.Client.Net.Messaging
{
    struct GatewayMessage
    {
        /// <summary>
        /// 0x8C is 140 bytes, the same amount the constructor reads: 4 for the magic value, 4 for
        /// the address, 4 for the port and 32 words of 4 bytes for the map.
        /// </summary>
        public static readonly int ExpectedMsgSize = 0x8C;

        public IPAddress Ip;
        public ushort Port;
        public BitArray MastMap;

        public GatewayMessage(BinaryReader reader)
        {
            uint magic = reader.ReadUInt32();

            // validate the magic number
            if (magic != 0xA5A50702)
            {
                throw new ProtocolViolationException("Error reading gateway information from stream.");
            }

            int addr = reader.ReadInt32();
            Ip = new IPAddress((uint)IPAddress.HostToNetworkOrder(addr));

            // The port is sent as a 32-bit field, and only its low 16 bits are kept.
            Port = (ushort)reader.ReadUInt32();

            // Read in a 1024-bit BitVector.
            int[] ints = new int[32];
            for (int i = 0; i < 32; i++)
            {
                ints[i] = reader.ReadInt32();
            }

            MastMap = new BitArray(ints);
        }
    };
}
