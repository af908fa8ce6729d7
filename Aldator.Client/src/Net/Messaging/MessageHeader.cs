/*
 * Defines the fixed-layout header that starts every message between this client and the server,
 * and converts it to and from bytes. Serialize and Deserialize pin a byte array and let the
 * marshaller copy the struct's memory layout in one step. SerializeSafe and DeserializeSafe
 * instead write and read each field in declaration order with BinaryWriter and BinaryReader. The
 * request builders fill a header, call Serialize into a buffer of exactly Size bytes and write it,
 * while the response readers receive Size bytes and call Deserialize. Field order is the wire
 * order, so moving, adding or resizing a field changes what the server receives.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Aldator.Client.Net.Messaging
{
    internal struct MessageHeader
    {
        /// <summary>
        /// Every request builder in these files copies this value into Version.
        /// </summary>
        public const uint MessageHeaderVersion = 200;

        ///////////////////
        /// Common Header
        public MessageHeaderCode Code; // Integer, must be 'H... Valid codes defined in MessageHeaderCode
        public uint Version; // Integer, must be 200. Indicates the network protocol
        public uint Reserved0; // Integer, reserved 
        public uint Reserved1; // Integer, reserved 
        public uint ProcessId; // Integer, The process id of the client
        public uint InitCount; // Integer, message count since connection initiation

        ///////////////////
        /// Message Header
        public MessageType MessageType; // Integer, invalid, Access, ..., see MessageType
        /// <summary>
        /// The meaning of Param1 to Param5 depends on the message type: for example, a gateway-list
        /// request puts the private-gateway choice in Param1, a read request puts the version in
        /// Param1 and option bits in Param2, and a gateway-list reply returns the gateway count in
        /// Param1.
        /// </summary>
        public uint Param1;
        public uint Param2;
        public uint Param3;
        public uint Param4;
        public uint Param5;
        public ObjectKey Key; // 40 Bytes 
        public ObjectKey Key1; // 40 Bytes 
        public ObjectKey Key2; // 40 Bytes 

        public uint TotalLength; // Integer, total length of message in bytes
        public uint DataLength; // Integer, total length of data portion in bytes
        public Int32 ReturnCode;
        public uint LockTicket; // Integer, lock ticket for request
        public uint AuthTicket; // Integer, authorization ticket for request

        public uint Param6; // Integer, available message parameter
        public MessageHeaderFlags MessageFlags; // Integer, request options bitfield (see MessageHeaderFlags)
        public ushort ClientVersion;
        public ushort Reserved4;
        public UInt64 Cookie; // normally large input or output parameter

        /// <summary>
        /// Computed once by the marshaller from the struct layout; every send and receive buffer
        /// for a header in these files is allocated with this length.
        /// </summary>
        public static readonly int Size = Marshal.SizeOf<MessageHeader>();

        /// <summary>
        /// Throws when the buffer is shorter than Size; a longer buffer is accepted and only its
        /// first Size bytes are written.
        /// </summary>
        public static void Serialize(MessageHeader val, byte[] bytesOut)
        {
            if (bytesOut.Length < Size)
            {
                throw new ArgumentException("buffer too small");
            }

            // Starts as an unallocated handle so the finally block can test IsAllocated even when
            // Alloc itself throws.
            var buff = new GCHandle();
            try
            {
                // Pinning stops the garbage collector from moving the array while the marshaller
                // writes through its raw address.
                buff = GCHandle.Alloc(bytesOut, GCHandleType.Pinned);
                // False because the destination holds no earlier structure whose unmanaged parts
                // would need freeing.
                Marshal.StructureToPtr(val, buff.AddrOfPinnedObject(), false);
            }
            finally
            {
                if (buff.IsAllocated)
                {
                    buff.Free();
                }
            }
        }

        /// <summary>
        /// Enums are cast to uint so each takes four bytes, and the three keys are written as the
        /// byte arrays ToByteArray returns.
        /// </summary>
        public static void SerializeSafe(MessageHeader val, byte[] bytesOut)
        {
            if (bytesOut.Length < Size)
            {
                throw new ArgumentException("buffer too small");
            }

            using (var ms = new MemoryStream(bytesOut))
            {
                using (var w = new BinaryWriter(ms))
                {
                    w.Write((uint)val.Code);
                    w.Write(val.Version);
                    w.Write(val.Reserved0);
                    w.Write(val.Reserved1);
                    w.Write(val.ProcessId);
                    w.Write(val.InitCount);

                    w.Write((uint)val.MessageType);
                    w.Write(val.Param1);
                    w.Write(val.Param2);
                    w.Write(val.Param3);
                    w.Write(val.Param4);
                    w.Write(val.Param5);
                    w.Write(val.Key.ToByteArray());
                    w.Write(val.Key1.ToByteArray());
                    w.Write(val.Key2.ToByteArray());

                    w.Write(val.TotalLength);
                    w.Write(val.DataLength);
                    w.Write(val.ReturnCode);
                    w.Write(val.LockTicket);
                    w.Write(val.AuthTicket);

                    w.Write(val.Param6);
                    w.Write((uint)val.MessageFlags);
                    w.Write(val.ClientVersion);
                    w.Write(val.Reserved4);
                    w.Write(val.Cookie);
                }
            }
        }

        /// <summary>
        /// Has no length check, so the caller must pass at least Size bytes; every caller in these
        /// files passes a buffer of exactly Size.
        /// </summary>
        public static MessageHeader Deserialize(byte[] bytes)
        {
            var messageHeader = new MessageHeader();
            var buff = new GCHandle();
            try
            {
                buff = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                messageHeader = Marshal.PtrToStructure<MessageHeader>(buff.AddrOfPinnedObject());
            }
            finally
            {
                if (buff.IsAllocated)
                {
                    buff.Free();
                }
            }

            return messageHeader;
        }

        public static MessageHeader DeserializeSafe(byte[] bytes)
        {
            // Left unassigned here; the compiler accepts the return below because every field is
            // assigned before it.
            MessageHeader messageHeader;
            using (var ms = new MemoryStream(bytes))
            {
                using (var reader = new BinaryReader(ms))
                {
                    // Fields are read in exactly the order SerializeSafe writes them, so the two
                    // methods must be changed together.
                    messageHeader.Code = (MessageHeaderCode)reader.ReadUInt32();
                    messageHeader.Version = reader.ReadUInt32();
                    messageHeader.Reserved0 = reader.ReadUInt32();
                    messageHeader.Reserved1 = reader.ReadUInt32();
                    messageHeader.ProcessId = reader.ReadUInt32();
                    messageHeader.InitCount = reader.ReadUInt32();

                    messageHeader.MessageType = (MessageType)reader.ReadUInt32();
                    messageHeader.Param1 = reader.ReadUInt32();
                    messageHeader.Param2 = reader.ReadUInt32();
                    messageHeader.Param3 = reader.ReadUInt32();
                    messageHeader.Param4 = reader.ReadUInt32();
                    messageHeader.Param5 = reader.ReadUInt32();
                    // Each key takes the next ObjectKey.Size bytes and is built from offset 0 of
                    // that slice.
                    messageHeader.Key = new ObjectKey(reader.ReadBytes(ObjectKey.Size), 0, ObjectKey.Size);
                    messageHeader.Key1 = new ObjectKey(reader.ReadBytes(ObjectKey.Size), 0, ObjectKey.Size);
                    messageHeader.Key2 = new ObjectKey(reader.ReadBytes(ObjectKey.Size), 0, ObjectKey.Size);

                    messageHeader.TotalLength = reader.ReadUInt32();
                    messageHeader.DataLength = reader.ReadUInt32();
                    messageHeader.ReturnCode = reader.ReadInt32();
                    messageHeader.LockTicket = reader.ReadUInt32();
                    messageHeader.AuthTicket = reader.ReadUInt32();

                    messageHeader.Param6 = reader.ReadUInt32();
                    messageHeader.MessageFlags = (MessageHeaderFlags)reader.ReadUInt32();
                    messageHeader.ClientVersion = reader.ReadUInt16();
                    messageHeader.Reserved4 = reader.ReadUInt16();
                    messageHeader.Cookie = reader.ReadUInt64();
                }
            }

            return messageHeader;
        }
    }
}
