/*
 * Reads the single header that answers a CompleteInvokeRequest. The expected reply type follows
 * the same event-type rule the request used: SmiDoneReply for InvokeOneKey and PostEvent events,
 * InvokeDoneReply for all others. ReturnCode -1 is reported as OperationFailed and any other value
 * as Success, with the gateway version taken from Param2.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class CompleteInvokeResponse : Response
    {
        public static async Task<CompleteInvokeResponse> ReadResponseAsync(Stream stream, InvokeEventContext invokeEventContext)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            return CreateResponse(replyHeaderBuffer, invokeEventContext);
        }

        public static CompleteInvokeResponse ReadResponse(Stream stream, InvokeEventContext invokeEventContext)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            return CreateResponse(replyHeaderBuffer, invokeEventContext);
        }

        /// <summary>
        /// invokeEventContext is used only to choose the expected reply type and must be the same
        /// context that was sent.
        /// </summary>
        private static CompleteInvokeResponse CreateResponse(byte[] replyHeaderBuffer, InvokeEventContext invokeEventContext)
        {
            var response = new CompleteInvokeResponse();

            var replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);

            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in invoke complete response.", replyHeaderBuffer);
            }

            if (invokeEventContext.EventType == EventType.InvokeOneKey || invokeEventContext.EventType == EventType.PostEvent)
            {
                if (replyHeader.MessageType != MessageType.SmiDoneReply)
                {
                    MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in SMI complete response.", replyHeaderBuffer);
                }
            }
            else
            {
                if (replyHeader.MessageType != MessageType.InvokeDoneReply)
                {
                    MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in invoke complete response.", replyHeaderBuffer);
                }
            }

            response.GatewayVersion = replyHeader.Param2;
            if (replyHeader.ReturnCode == -1)
            {
                response.ErrorCode = ErrorCode.OperationFailed;
            }
            else
            {
                response.ErrorCode = ErrorCode.Success;
            }

            return response;
        }
    }
}
