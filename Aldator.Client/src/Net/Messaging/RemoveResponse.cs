/*
 * Reads and classifies the server's reply to a Remove request. Both readers pull exactly
 * MessageHeader.Size bytes through MessagingHelper and pass them to CreateResponse. CreateResponse
 * checks the header code and that the type is AccessReply, then maps the header's return code to
 * an ErrorCode. The reply is header only, so nothing beyond it is read from the stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class RemoveResponse : Response
    {
        public static async Task<RemoveResponse> ReadResponseAsync(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);
            return CreateResponse(replyHeaderBuffer);
        }

        public static RemoveResponse ReadResponse(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);
            return CreateResponse(replyHeaderBuffer);
        }

        private static RemoveResponse CreateResponse(byte[] replyHeaderBuffer)
        {
            RemoveResponse response = new RemoveResponse();

            // A bad header code or a wrong message type is reported through MessagingHelper,
            // together with the raw header bytes.
            MessageHeader hdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (hdr.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in remove response.", replyHeaderBuffer);
            }

            if (hdr.MessageType != MessageType.AccessReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in remove response.", replyHeaderBuffer);
            }

            // Param2 of the reply carries the gateway version, which is recorded whatever the
            // return code is.
            response.GatewayVersion = hdr.Param2;
            var returnCode = (ReturnCode)hdr.ReturnCode;

            // Six return codes map to errors. ObjectError becomes OperationFailed and the others
            // become the ErrorCode of the same name. Any value not in these cases falls to the
            // default and counts as Success.
            switch (returnCode)
            {
                case ReturnCode.NotAuthorized:
                    response.ErrorCode = ErrorCode.NotAuthorized;
                    break;

                case ReturnCode.VersionMismatch:
                    response.ErrorCode = ErrorCode.VersionMismatch;
                    break;

                case ReturnCode.ObjectLocked:
                    response.ErrorCode = ErrorCode.ObjectLocked;
                    break;

                case ReturnCode.ObjectNotFound:
                    response.ErrorCode = ErrorCode.ObjectNotFound;
                    break;

                case ReturnCode.ObjectError:
                    response.ErrorCode = ErrorCode.OperationFailed;
                    break;

                case ReturnCode.NotLicensed:
                    response.ErrorCode = ErrorCode.NotLicensed;
                    break;

                default:
                    response.ErrorCode = ErrorCode.Success;
                    break;
            }

            return response;
        }
    }
}
