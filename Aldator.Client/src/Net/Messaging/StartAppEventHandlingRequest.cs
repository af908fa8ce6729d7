/*
 * Sends the header-only request that asks the server to start delivering events for one
 * application. Both writers fill a fresh header through InitMessageHeader, serialize it into
 * MessageHeader.Size bytes, write it and flush. The async writer passes its cancellation token to
 * the write. The epoch sent in Param2 is the value StartAppEventHandlingResponse later expects to
 * see echoed in the reply's Param1.
 */
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /*
    +-----------------------------------------+
    |          MESSAGE HEADER                 |
    +-----------------------------------------+

    */
    internal static class StartAppEventHandlingRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, uint appId, uint serverEpoch, ulong eventCookie, bool isLocalConnection, CancellationToken cancellationToken)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, appId, serverEpoch, eventCookie, isLocalConnection);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            await stream.WriteAsync(hdrBytes, 0, hdrBytes.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, uint appId, uint serverEpoch, ulong eventCookie, bool isLocalConnection)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, appId, serverEpoch, eventCookie, isLocalConnection);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            stream.Write(hdrBytes, 0, hdrBytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// The application id goes in Param1, the server epoch in Param2 and the caller's event
        /// cookie in Cookie. The LocalClient flag is set only for local connections; otherwise
        /// MessageFlags keeps the value of the fresh header.
        /// </summary>
        public static void InitMessageHeader(ref MessageHeader hdr, uint appId, uint serverEpoch, ulong eventCookie, bool isLocalConnection)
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
            hdr.MessageType = MessageType.StartEventRequest;
            hdr.Param1 = appId;
            hdr.Param2 = serverEpoch;
            hdr.Cookie = eventCookie;
        }
    }
}
