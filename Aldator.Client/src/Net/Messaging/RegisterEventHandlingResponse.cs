/*
 * Reads the reply to an event-registration request, which is a header only. An AccessReply with
 * return code -6 raises NotLicensedException; otherwise the message must be a RegisterEventReply,
 * where -5 maps to WrongClient, 1 to Success, and any other code throws. The server epoch and
 * event cookie are copied from Param1 and Cookie.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class RegisterEventHandlingResponse
    {
        public ErrorCode ErrorCode { get; private set; }
        public uint ServerEpoch { get; private set; }
        public ulong EventCookie { get; private set; }

        public static async Task<RegisterEventHandlingResponse> ReadResponseAsync(Stream stream)
        {
            var response = new RegisterEventHandlingResponse();

            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);
            var replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in event registration response.", replyHeaderBuffer);
            }

            // Checked before the message-type test, because this AccessReply would otherwise be
            // reported as a protocol error instead of a licensing failure.
            if (replyHeader.MessageType == MessageType.AccessReply
                && replyHeader.ReturnCode == -6)
            {
                throw new NotLicensedException();
            }

            if (replyHeader.MessageType != MessageType.RegisterEventReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in event registration response.", replyHeaderBuffer);
            }

            if (replyHeader.ReturnCode == -5)
            {
                response.ErrorCode = ErrorCode.WrongClient;
            }
            else if (replyHeader.ReturnCode == 1)
            {
                response.ErrorCode = ErrorCode.Success;
            }
            else
            {
                throw new NotImplementedException($"Unexpected error code {replyHeader.ReturnCode} returned in server's event registration response");
            }

            // Copied for WrongClient replies as well as for successful ones.
            response.ServerEpoch = replyHeader.Param1;
            response.EventCookie = replyHeader.Cookie;
            return response;
        }
    }
}
