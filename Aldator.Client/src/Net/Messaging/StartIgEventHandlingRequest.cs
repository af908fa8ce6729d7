/*
 * Sends the header-only request that starts event delivery for igId, addressed by an object key
 * built from that id. Both writers fill a fresh header through InitMessageHeader, serialize it
 * into MessageHeader.Size bytes, write it and flush. The async writer passes its cancellation
 * token to the write. The request can be built only on a local connection.
 */
using System;
using Aldator.Client.GridDeployment;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /*
    +-----------------------------------------+
    |          MESSAGE HEADER                 |
    +-----------------------------------------+

    */
    internal static class StartIgEventHandlingRequest
    {

        public static async Task WriteToStreamAsync(Stream stream, uint igId, uint serverEpoch, ulong eventCookie, bool isLocalConnection, CancellationToken cancellationToken)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, igId, serverEpoch, eventCookie, isLocalConnection);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            await stream.WriteAsync(hdrBytes, 0, hdrBytes.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, uint igId, uint serverEpoch, ulong eventCookie, bool isLocalConnection)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, igId, serverEpoch, eventCookie, isLocalConnection);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            stream.Write(hdrBytes, 0, hdrBytes.Length);
            stream.Flush();
        }

        public static void InitMessageHeader(ref MessageHeader hdr, uint igId, uint serverEpoch, ulong eventCookie, bool isLocalConnection)
        {
            // The connection check comes before any field is filled. A remote caller gets
            // InvalidOperationException, and neither writer sends anything.
            if (isLocalConnection)
            {
                hdr.MessageFlags = MessageHeaderFlags.LocalClient;
            }
            else
            {
                throw new System.InvalidOperationException("Cannot handle IG events as a remote client");
            }

            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;

            hdr.MessageType = MessageType.StartEventRequest;
            // The key pairs igId with IgWorkerType.BootstrappedDelegates, and Param1 repeats igId.
            // Param2 holds the server epoch, Param3 the Normal event category cast to uint, and
            // Cookie the caller's event cookie.
            hdr.Key = new ObjectKey(igId, IgWorkerType.BootstrappedDelegates);
            hdr.Param1 = igId;
            hdr.Param2 = serverEpoch;
            hdr.Param3 = (uint)EventCategory.Normal;
            hdr.Cookie = eventCookie;
        }
    }
}
