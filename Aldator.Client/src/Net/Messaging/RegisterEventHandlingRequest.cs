/*
 * Sends the header-only request that registers a connection for event handling, carrying the
 * server epoch in Param1 and the event cookie in Cookie. InitMessageHeader rejects an auxiliary
 * connection from a remote client and sets the connection flags; only an async send is provided.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class RegisterEventHandlingRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, bool isLocalConnection, bool isAuxiliary,
            uint serverEpoch, ulong eventCookie, CancellationToken cancellationToken)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, isLocalConnection, isAuxiliary, serverEpoch, eventCookie);
            var sendBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, sendBuffer);
            await stream.WriteAsync(sendBuffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void InitMessageHeader(ref MessageHeader hdr, bool isLocalConnection, bool isAuxiliary, uint serverEpoch, ulong eventCookie)
        {
            if (isAuxiliary && !isLocalConnection)
            {
                throw new InvalidOperationException("Cannot use auxiliary event handling connections from a remote client.");
            }

            if (isAuxiliary)
            {
                // Assigned first so the OR below keeps both bits for an auxiliary local
                // connection.
                hdr.MessageFlags = MessageHeaderFlags.IsAuxiliaryEventHandler;
            }

            if (isLocalConnection)
            {
                // We are always local for the primary connection, but may be remote for auxiliary connections
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }

            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1; // The first message on the connection
            hdr.ClientVersion = 328;
            // The epoch and cookie come from the caller; the response returns values for the same
            // two fields.
            hdr.Param1 = serverEpoch;
            hdr.Cookie = eventCookie;
            hdr.MessageType = MessageType.RegisterEventRequest;
        }
    }
}
