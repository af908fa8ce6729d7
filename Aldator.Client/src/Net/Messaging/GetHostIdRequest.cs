/*
 * Builds and sends the header-only request that asks a gateway for its host address. An async
 * writer and a blocking writer share InitMessageHeader. Each serializes the header into a
 * MessageHeader.Size buffer, writes it and flushes it.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Represents a Host ID request sent from a client to a gateway.
    /// </summary>
    static class GetHostIdRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, bool isLocalConnection, CancellationToken cancellationToken)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, isLocalConnection);
            byte[] hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            await stream.WriteAsync(hdrBytes, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Blocking counterpart of WriteToStreamAsync. The only difference is that the write and
        /// flush block.
        /// </summary>
        public static void WriteToStream(Stream stream, bool isLocalConnection)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, isLocalConnection);
            byte[] hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            stream.Write(hdrBytes, 0, MessageHeader.Size);
            stream.Flush();
        }

        /// <summary>
        /// Fields not set here keep whatever the passed header held, and both writers pass a new
        /// header. The local-client flag is assigned rather than OR-ed, so it replaces any flags
        /// already present.
        /// </summary>
        public static void InitMessageHeader(ref MessageHeader hdr, bool isLocalConnection)
        {
            if (isLocalConnection)
                hdr.MessageFlags = MessageHeaderFlags.LocalClient;

            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.HostIpRequest;
        }
    }
}
