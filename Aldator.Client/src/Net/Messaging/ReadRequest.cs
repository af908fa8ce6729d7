/*
 * Builds and sends a read request for one object key as a header with no data portion.
 * InitMessageHeader turns the ReadFlags into bits of Param2, sets the version and lock ticket, and
 * throws ArgumentException for invalid flag combinations before anything is written to the stream.
 * Both write methods call it, serialize into a Size-byte buffer and flush. For example, a version
 * plus ReadAndLock and ReadFromRemoteOnly gives Param2 = 1 | 16 | 512 = 529.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class ReadRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, ObjectKey key,
            VersionToken version, ReadFlags flags, LockToken lockToken, bool isLocalClient,
            CancellationToken cancellationToken)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, version, flags, lockToken, isLocalClient);
            var sendBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, sendBuffer);
            await stream.WriteAsync(sendBuffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, ObjectKey key,
            VersionToken version, ReadFlags flags, LockToken lockToken, bool isLocalClient)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, version, flags, lockToken, isLocalClient);
            var sendBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, sendBuffer);
            stream.Write(sendBuffer, 0, MessageHeader.Size);
            stream.Flush();
        }

        /// <summary>
        /// Public, so other code can build the same read header without sending it.
        /// </summary>
        public static void InitMessageHeader(ref MessageHeader hdr, ref ObjectKey key,
            VersionToken version, ReadFlags flags, LockToken lockToken, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1; // The first message on the connection
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.Read;
            hdr.Key = key;
            hdr.Cookie = 0;
            hdr.TotalLength = 0;
            hdr.DataLength = 0;
            // Bit 0 of Param2 says a version is supplied; the VersionToken is then assigned to
            // Param1 through its conversion to uint.
            if (version.IsEmpty)
                hdr.Param2 = 0;
            else
            {
                hdr.Param2 = 1;
                hdr.Param1 = version;
            }

            // With ReadAndLock the request carries a lock ticket: a new one from
            // LockToken.CreateNew when no token is given, otherwise the value
            // ClearNewLockTicketBit returns for the given token.
            if ((flags & ReadFlags.ReadAndLock) != 0)
            {
                // Chk-out (test-out) a copy in read/write mode
                hdr.Param2 |= 16;
                if (lockToken.IsEmpty)
                {
                    // Create a new lock ticket
                    hdr.LockTicket = LockToken.CreateNew();
                }
                else
                {
                    hdr.LockTicket = lockToken.ClearNewLockTicketBit();
                }
            }

            if ((flags & ReadFlags.ReadFromRemoteOnly) != 0)
            {
                hdr.Param2 |= 512;
            }

            if ((flags & ReadFlags.ReadPartitionKeys) != 0)
            {
                // Request a list of partition keys containing the specified object
                hdr.Param2 |= 1024;
            }

            if ((flags & ReadFlags.ReadDigitalTwinStats) != 0)
            {
                // Request digital twin statistics already stored with the object instead of the object itself
                hdr.Param2 |= 65536;
            }

            // The poll (32) and remote (4) read-through bits are only applied inside this branch,
            // and remote read-through cannot be combined with ReadAndLock.
            if ((flags & ReadFlags.ForceReadThrough) != 0)
            {
                hdr.Param2 |= 2;

                if ((flags & ReadFlags.IsReadThroughPoll) != 0)
                {
                    hdr.Param2 |= 32;
                }

                if ((flags & ReadFlags.RemoteReadThrough) != 0)
                {
                    hdr.Param2 |= 4;
                    if ((flags & ReadFlags.ReadAndLock) != 0)
                        throw new ArgumentException("Cannot lock object when performing remote read-through operation.", "flags");
                }
            }

            // This test relies on bit 2 already being set by the ForceReadThrough block above, so
            // moving it earlier would miss the conflict; ForceReadThrough together with
            // RemStoreReadThrough throws here.
            if ((flags & ReadFlags.RemStoreReadThrough) != 0)
            {
                if ((hdr.Param2 & 2) != 0)
                    throw new ArgumentException("Cannot perform both GeoServer Pull read-through and backing store read-through.");

                hdr.Param2 |= 64; // bit 6 - now formalized at 0x40
            }

            // A poll without ForceReadThrough never had its bit set above, so it is rejected here
            // instead of being dropped silently.
            if ((flags & ReadFlags.IsReadThroughPoll) != 0 && (flags & ReadFlags.ForceReadThrough) == 0)
                throw new ArgumentException("Read-through poll requested without read-through flag set.", "flags");

            // Check and set an access ticket in message header
            if (key.IsManagementKey)
            {
                // Only the header's copy of the key is changed; the caller's key is left as it
                // was, and the request is also marked with bit 8 and an all-ones auth ticket.
                hdr.Key = hdr.Key.ClearAppSpaceKey();
                hdr.Param2 |= 8;
                hdr.AuthTicket = 0xFFFFFFFF;
            }

            if (isLocalClient)
            {
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }
        }
    }
}
