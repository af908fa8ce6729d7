/*
 * Sends the header-only request that stops event delivery for one application. It writes
 * asynchronously and then flushes, so the request leaves before the reply is awaited. Unlike the
 * start request it carries no epoch or cookie, only the application id in Param1.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Numerics;

namespace Aldator.Client.Net.Messaging
{
    /*
    +-----------------------------------------+
    |          MESSAGE HEADER                 |
    +-----------------------------------------+

    */
    internal static class StopAppEventHandlingRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, uint appId, bool isLocalConnection, CancellationToken cancellationToken)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, appId, isLocalConnection);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            await stream.WriteAsync(hdrBytes, 0, hdrBytes.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// LocalClient is set only for local connections. The other fields follow the start
        /// requests, apart from the StopEventRequest type.
        /// </summary>
        public static void InitMessageHeader(ref MessageHeader hdr, uint appId, bool isLocalConnection)
        {
            if (isLocalConnection)
            {
                hdr.MessageFlags = MessageHeaderFlags.LocalClient;
            }

            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.StopEventRequest;
            hdr.Param1 = appId;
        }
    }
}
