/*
 * Reads the single header that answers a clear request and checks its marker and its
 * ClearStoreReply type through the protocol-exception helper. It then records the gateway version
 * from Param2 and maps the return code to an ErrorCode.
 */
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class ClearResponse : Response
    {
        public static async Task<ClearResponse> ReadResponseAsync(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);
            return CreateResponse(replyHeaderBuffer);
        }

        public static ClearResponse ReadResponse(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);
            return CreateResponse(replyHeaderBuffer);
        }

        private static ClearResponse CreateResponse(byte[] replyHeaderBuffer)
        {
            var response = new ClearResponse();

            var replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);

            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in clear cache response.", replyHeaderBuffer);
            }

            if (replyHeader.MessageType != MessageType.ClearStoreReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in clear cache response.", replyHeaderBuffer);
            }

            // The gateway version travels in Param2 of the reply header.
            response.GatewayVersion = replyHeader.Param2;

            // Gateway can respond telling us the client is not authenticated/authorized/licensed to execute the particular request
            switch ((ReturnCode)replyHeader.ReturnCode)
            {
                case ReturnCode.NotAuthorized:
                    response.ErrorCode = ErrorCode.NotAuthorized;
                    break;

                case ReturnCode.NotLicensed:
                    response.ErrorCode = ErrorCode.NotLicensed;
                    break;

                // Any return code other than these two, including ones not listed in this switch,
                // is reported as Success.
                default:
                    response.ErrorCode = ErrorCode.Success;
                    break;
            }

            return response;
        }
    }
}
