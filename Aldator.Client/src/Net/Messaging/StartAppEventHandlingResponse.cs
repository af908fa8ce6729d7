/*
 * Reads the server's answer to a start-event request and turns it into an ErrorCode. The sync and
 * async readers each receive exactly one header. Each hands it to CreateResponse along with the
 * epoch the caller sent, and CreateResponse checks that epoch against the reply.
 */
using System;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class StartAppEventHandlingResponse
    {
        /// <summary>
        /// Has a private setter, so only CreateResponse assigns it.
        /// </summary>
        public ErrorCode ErrorCode { get; private set; }

        public static async Task<StartAppEventHandlingResponse> ReadResponseAsync(Stream stream, uint serverEpoch)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];

            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            return CreateResponse(replyHeaderBuffer, serverEpoch);
        }

        public static StartAppEventHandlingResponse ReadResponse(Stream stream, uint serverEpoch)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            return CreateResponse(replyHeaderBuffer, serverEpoch);
        }

        private static StartAppEventHandlingResponse CreateResponse(byte[] replyHeaderBuffer, uint serverEpoch)
        {
            var response = new StartAppEventHandlingResponse();

            MessageHeader hdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (hdr.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in start event handling response.", replyHeaderBuffer);
            }

            // A licensing refusal arrives as AccessReply rather than StartEventReply, so it is
            // checked before the type test. Otherwise it would surface as a protocol error instead
            // of NotLicensedException.
            if (hdr.MessageType == MessageType.AccessReply && hdr.ReturnCode == (int)ReturnCode.NotLicensed)
            {
                throw new NotLicensedException();
            }

            if (hdr.MessageType != MessageType.StartEventReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in start event handling response.", replyHeaderBuffer);
            }

            // The epoch check runs first and wins. With serverEpoch 5 and a reply Param1 of 4, the
            // result is CantConnect even if ReturnCode is 1. Only a return code of exactly 1
            // counts as Success; any other code throws NotImplementedException.
            if (hdr.Param1 != serverEpoch || hdr.ReturnCode == (int)ReturnCode.EpochMismatch)
            {
                response.ErrorCode = ErrorCode.CantConnect;
            }
            else if (hdr.ReturnCode == 1)
            {
                response.ErrorCode = ErrorCode.Success;
            }
            else
            {
                throw new NotImplementedException($"Unexpected error code {hdr.ReturnCode} returned in server's start event handling response");
            }

            return response;
        }
    }
}
