/*
 * Builds the fixed-size message header that asks a gateway to lock one object key, then sends it.
 * An async path and a blocking path both fill a fresh header through InitMessageHeader. Each
 * serializes the header into a MessageHeader.Size buffer, then writes and flushes that buffer.
 * Nothing follows the header, since TotalLength and DataLength are both zero.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Represents a acquire lock request sent from a client to a gateway.
    /// </summary>
    static class AcquireLockRequest
    {
        #region Async

        public static async Task WriteToStreamAsync(Stream stream, ObjectKey key, LockToken lockToken, bool isLocalClient, CancellationToken cancellationToken)
        {
            var hdr = new MessageHeader();
            // InitMessageHeader sets every field this request uses before serializing, so the
            // bytes written come only from the values chosen here.
            InitMessageHeader(ref hdr, ref key, lockToken, isLocalClient);
            
            byte[] hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            await stream.WriteAsync(hdrBytes, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            // Flushing pushes any buffered bytes out to the underlying stream, so none of the
            // header stays behind in a buffer.
            await stream.FlushAsync().ConfigureAwait(false);
        }

        #endregion

        #region Sync

        public static void WriteToStream(Stream stream, ObjectKey key, LockToken lockToken, bool isLocalClient)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, lockToken, isLocalClient);

            byte[] hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            stream.Write(hdrBytes, 0, MessageHeader.Size);
            stream.Flush();
        }

        #endregion

        #region Common
        /// <summary>
        /// Shared by both writers. The header is always a new value, so OR-ing the flag below only
        /// adds the local-client bit.
        /// </summary>
        private static void InitMessageHeader(ref MessageHeader hdr, ref ObjectKey key, LockToken lockToken, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.Lock;
            hdr.Key = key;
            hdr.Cookie = 0;
            hdr.TotalLength = 0;
            hdr.DataLength = 0;

            if (isLocalClient)
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;

            // A caller-supplied token is reused with its new-lock-ticket bit cleared. An empty
            // token gets a freshly created ticket instead, so the header always carries a lock
            // ticket.
            if (!lockToken.IsEmpty)
            {
                hdr.LockTicket = (uint)lockToken.ClearNewLockTicketBit();
            }
            else
            {
                // if lock token is empty we create a new one
                hdr.LockTicket = (uint)LockToken.CreateNew();
            }
        }
        #endregion
    }
}
