/*
 * Builds and sends the header-only Remove request for one object key. Both writers fill a fresh
 * MessageHeader through InitMessageHeader, serialize it into a MessageHeader.Size byte buffer,
 * write it and flush. The async writer passes its cancellation token to the write.
 * InitMessageHeader checks the flag arguments, so a bad combination throws before any byte reaches
 * the stream. No body follows the header, which is why TotalLength and DataLength are both zero.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    // Remove Request Message
    /*
	 * Identifies a Remove message
	 * +---------------------------------------+
	 * |          MESSAGE HEADER               |
	 * +---------------------------------------+
	 * 
	 */

    internal static class RemoveRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, ObjectKey key, VersionToken version, LockToken lockToken, RemoveFlags flags, bool isLocalClient, CancellationToken cancellationToken)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, version, lockToken, flags, isLocalClient);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            await stream.WriteAsync(hdrBytes, 0, hdrBytes.Length, cancellationToken).ConfigureAwait(false);
            // Flushing right after the write pushes any buffered bytes out before the caller waits
            // for the reply.
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, ObjectKey key, VersionToken version, LockToken lockToken, RemoveFlags flags, bool isLocalClient)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, version, lockToken, flags, isLocalClient);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            stream.Write(hdrBytes, 0, hdrBytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// RemoveLocked can replace the message type after it has been set, so the Remove
        /// assignment must stay ahead of the flag checks.
        /// </summary>
        private static void InitMessageHeader(ref MessageHeader hdr, ref ObjectKey key, VersionToken version, LockToken lockToken, RemoveFlags flags, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.Remove;
            hdr.Key = key;
            hdr.Cookie = 0;
            hdr.TotalLength = 0;
            hdr.DataLength = 0;
            if (isLocalClient)
            {
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }

            // For an optimistic remove, bit 0x2 of Param1 is set and Param2 carries the version
            // cast to uint. An empty version throws ArgumentException, so nothing is serialized or
            // sent.
            if (flags.HasFlag(RemoveFlags.RemoveIfSameVersion))
            {
                hdr.Param1 |= 0x00000002;
                if (!version.IsEmpty)
                {
                    hdr.Param2 = (uint)version;
                }
                else
                {
                    throw new ArgumentException("Version wasn't supplied for optimistic remove operation.", nameof(version));
                }
            }

            // With RemoveLocked the type becomes RemoveAndUnlock and LockTicket gets the token
            // after ClearNewLockTicketBit. The two flags combine: RemoveIfSameVersion |
            // RemoveLocked gives RemoveAndUnlock with the Param1 bit and the Param2 version still
            // set.
            if(flags.HasFlag(RemoveFlags.RemoveLocked))
            {
                hdr.MessageType = MessageType.RemoveAndUnlock;

                if(!lockToken.IsEmpty)
                {
                    hdr.LockTicket = (uint)lockToken.ClearNewLockTicketBit();
                }
                else
                {
                    throw new ArgumentException("LockTicket wasn't supplied for optimistic remove operation.", nameof(lockToken));
                }
            }
        }
    }
}
