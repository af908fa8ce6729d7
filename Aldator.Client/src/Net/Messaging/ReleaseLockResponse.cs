/*
 * Parses the reply to an unlock request, which is a header with no data portion. CreateResponse
 * checks the header code and the AccessReply type, copies Param2 as the gateway version, and maps
 * five return codes to errors. Any other code, including an unlisted negative one, counts as
 * success, whereas the read response throws for such codes.
 */
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class ReleaseLockResponse : Response
    {
        public static async Task<ReleaseLockResponse> ReadResponseAsync(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);
            return CreateResponse(replyHeaderBuffer);
        }

        public static ReleaseLockResponse ReadResponse(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);
            return CreateResponse(replyHeaderBuffer);
        }

        private static ReleaseLockResponse CreateResponse(byte[] replyHeaderBuffer)
        {
            var rl = new ReleaseLockResponse();
            var replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in release lock response.", replyHeaderBuffer);
            }

            if (replyHeader.MessageType != MessageType.AccessReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in release lock response.", replyHeaderBuffer);
            }

            // Set before the switch, so the gateway version is reported for errors as well as for
            // success.
            rl.GatewayVersion = replyHeader.Param2;
            var returnCode = (ReturnCode)replyHeader.ReturnCode;
            switch (returnCode)
            {
                case ReturnCode.NotAuthorized:
                    rl.ErrorCode = ErrorCode.NotAuthorized;
                    break;

                case ReturnCode.NotLicensed:
                    rl.ErrorCode = ErrorCode.NotLicensed;
                    break;

                case ReturnCode.ObjectNotFound:
                    rl.ErrorCode = ErrorCode.ObjectNotFound;
                    break;

                case ReturnCode.ObjectError:
                    rl.ErrorCode = ErrorCode.OperationFailed;
                    break;

                case ReturnCode.ObjectLocked:
                    rl.ErrorCode = ErrorCode.ObjectLocked;
                    break;

                // Unlike the read response, an unlisted negative return code here becomes Success
                // instead of throwing.
                default:
                    rl.ErrorCode = ErrorCode.Success;
                    break;
            }

            return rl;
        }
    }
}
