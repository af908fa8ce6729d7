/*
 * Sends a header-only unlock request for one key together with its lock ticket. The header is
 * fully built, and an empty token rejected, before any bytes are written, so a bad token leaves
 * the stream untouched.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class ReleaseLockRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, ObjectKey key, LockToken lockToken, bool isLocalClient, CancellationToken cancellationToken)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, lockToken, isLocalClient);
            var sendBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, sendBuffer);
            await stream.WriteAsync(sendBuffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, ObjectKey key, LockToken lockToken, bool isLocalClient)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, lockToken, isLocalClient);
            var sendBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, sendBuffer);
            stream.Write(sendBuffer, 0, MessageHeader.Size);
            stream.Flush();
        }

        private static void InitMessageHeader(ref MessageHeader hdr, ref ObjectKey key, LockToken lockToken, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1; // The first message on the connection
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.Unlock;
            hdr.Key = key;
            hdr.Cookie = 0;
            hdr.TotalLength = 0;
            hdr.DataLength = 0;
            // OR'ed into flags that are still zero, giving the same result as assigning them.
            if (isLocalClient)
            {
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }

            if (!lockToken.IsEmpty)
            {
                // Sends the value ClearNewLockTicketBit returns, as the read request does for an
                // existing token.
                hdr.LockTicket = lockToken.ClearNewLockTicketBit();
            }
            else
                throw new ArgumentException("lock token is empty", nameof(lockToken));
        }
    }
}
