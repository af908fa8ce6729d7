/*
 * Reads a gateway's reply to an invocation: a header and, when the reply reports success with
 * data, a result payload of DataLength bytes. Both readers receive one MessageHeader.Size block
 * and let CreateResponse validate it and size ResultData. They then fill ResultData from the
 * stream if it was allocated. A licensing refusal throws NotLicensedException, listed failures
 * become error codes, and unlisted non-positive codes throw.
 */
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Represents an invoke response sent from a gateway to a client.
    /// </summary>
    internal class InvokeResponse : Response
    {
        /// <summary>
        /// Gets or sets the invoke response result data.
        /// </summary>
        public byte[] ResultData { get; set; }

        public new static async Task<InvokeResponse> ReadResponseAsync(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            var invokeResponse = CreateResponse(replyHeaderBuffer);
            // ResultData is null for failures and for successful replies with no data, so no
            // payload is read in those cases.
            if (invokeResponse.ResultData != null)
            {
                await MessagingHelper.RecvAsync(stream, invokeResponse.ResultData, invokeResponse.ResultData.Length).ConfigureAwait(false);
            }
            return invokeResponse;
        }

        /// <summary>
        /// Blocking counterpart of ReadResponseAsync, with the same header-then-payload order.
        /// </summary>
        public new static InvokeResponse ReadResponse(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            var invokeResponse = CreateResponse(replyHeaderBuffer);
            if (invokeResponse.ResultData != null)
            {
                MessagingHelper.Recv(stream, invokeResponse.ResultData, invokeResponse.ResultData.Length);
            }
            return invokeResponse;
        }

        private static InvokeResponse CreateResponse(byte[] replyHeaderBuffer)
        {
            var response = new InvokeResponse();

            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHdr.Code != MessageHeaderCode.MessageHeader)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in invoke response.", replyHeaderBuffer);

            // A licensing refusal arrives as an AccessReply rather than an InvokeReply. It is
            // checked before the message type test, which would otherwise report it as a protocol
            // error.
            if (replyHdr.MessageType == MessageType.AccessReply && replyHdr.ReturnCode == (int)ReturnCode.NotLicensed)
            {
                throw new NotLicensedException();
            }

            if (replyHdr.MessageType != MessageType.InvokeReply)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in invoke response.", replyHeaderBuffer);

            response.GatewayVersion = replyHdr.Param2;
            // Positive return codes mean success, while zero and negative codes go to the error
            // switch.
            if (replyHdr.ReturnCode > 0)
            {
                response.ErrorCode = ErrorCode.Success;
                response.DataLength = replyHdr.DataLength;
                // The buffer is sized from the header, so the reader takes exactly DataLength
                // payload bytes next. A DataLength of zero leaves ResultData null.
                if (replyHdr.DataLength > 0)
                    response.ResultData = new byte[replyHdr.DataLength];
            }
            else
            {
                switch ((ReturnCode)replyHdr.ReturnCode)
                {
                    case ReturnCode.NotAuthorized:
                        response.ErrorCode = ErrorCode.NotAuthorized;
                        break;

                    case ReturnCode.Timeout:
                        response.ErrorCode = ErrorCode.Timeout;
                        break;

                    case ReturnCode.NotReady:
                        response.ErrorCode = ErrorCode.NotReady;
                        break;

                    // ObjectError and NoMemory both collapse into OperationFailed.
                    case ReturnCode.ObjectError:
                    case ReturnCode.NoMemory:
                        response.ErrorCode = ErrorCode.OperationFailed;
                        break;

                    // Any other non-positive code throws, so an unlisted gateway code surfaces as
                    // an exception instead of a response.
                    default:
                        throw new System.NotImplementedException(
                            string.Format("Unexpected error code {0} returned in server's invoke response", replyHdr.ReturnCode));
                }
            }

            return response;
        }
    }
}
