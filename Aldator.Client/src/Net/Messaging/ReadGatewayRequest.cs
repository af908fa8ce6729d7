/*
 * Sends the gateway-list request, a header with no data portion that is marked as the first
 * message on its connection. Both write methods build the header through InitMessageHeader,
 * serialize it into a Size-byte buffer, write it and flush; the async variant passes the
 * cancellation token only to the write.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class ReadGatewayRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, bool usePrivateGateways, bool isLocalClient, CancellationToken cancellationToken)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, usePrivateGateways, isLocalClient);
            var sendBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, sendBuffer);
            await stream.WriteAsync(sendBuffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, bool usePrivateGateways, bool isLocalClient)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, usePrivateGateways, isLocalClient);
            var sendBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, sendBuffer);
            stream.Write(sendBuffer, 0, MessageHeader.Size);
            stream.Flush();
        }

        private static void InitMessageHeader(ref MessageHeader hdr, bool usePrivateGateways, bool isLocalClient)
        {
            // Assigned rather than OR'ed, which is fine because the header is freshly created and
            // has no other flags yet.
            if (isLocalClient)
            {
                hdr.MessageFlags = MessageHeaderFlags.LocalClient;
            }

            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            // The same fixed client version, 328, is sent by every request builder in these files.
            hdr.ClientVersion = 328;
            hdr.InitCount = 1; // The first message on the connection
            hdr.MessageType = MessageType.GatewayListRequest;
            hdr.TotalLength = 0;
            hdr.DataLength = 0;
            // 1 asks the server for private gateways, 0 for the others.
            hdr.Param1 = usePrivateGateways ? 1U : 0U;
            hdr.Param2 = 1; // on-demand gateway capable
            return;
        }
    }
}
