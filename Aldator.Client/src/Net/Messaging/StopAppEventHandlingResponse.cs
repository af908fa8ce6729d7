/*
 * Reads the server's answer to a stop-event request and turns it into an ErrorCode. It receives
 * exactly one header asynchronously and checks it inline.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class StopAppEventHandlingResponse
    {
        public ErrorCode ErrorCode { get; private set; }

        public static async Task<StopAppEventHandlingResponse> ReadResponseAsync(Stream stream, uint serverEpoch)
        {
            var response = new StopAppEventHandlingResponse();
            var replyHeaderBuffer = new byte[MessageHeader.Size];

            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            MessageHeader hdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (hdr.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in stop event handling response.", replyHeaderBuffer);
            }

            // A licensing refusal comes back as AccessReply. It is turned into
            // NotLicensedException here, before the StopEventReply type check would reject it as a
            // protocol error.
            if (hdr.MessageType == MessageType.AccessReply && hdr.ReturnCode == (int)ReturnCode.NotLicensed)
            {
                throw new NotLicensedException();
            }

            if (hdr.MessageType != MessageType.StopEventReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in stop event handling response.", replyHeaderBuffer);
            }

            // Param1 must echo the epoch the caller passed in, and a mismatch gives CantConnect
            // whatever the ReturnCode. Otherwise a code of 1 gives Success and any other code
            // throws NotImplementedException. Unlike the start reply, only the echoed value
            // decides CantConnect here.
            if (hdr.Param1 != serverEpoch)
            {
                response.ErrorCode = ErrorCode.CantConnect;
            }
            else if (hdr.ReturnCode == 1)
            {
                response.ErrorCode = ErrorCode.Success;
            }
            else
            {
                throw new NotImplementedException($"Unexpected error code {hdr.ReturnCode} returned in server's stop event handling response");
            }

            return response;
        }
    }
}
