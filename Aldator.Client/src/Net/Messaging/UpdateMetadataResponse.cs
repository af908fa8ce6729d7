/*
 * Reads the server's reply to an update-metadata request and turns it into an ErrorCode plus the
 * lock token the caller holds afterwards. Both readers receive exactly one header and hand it to
 * CreateResponse, together with the PutFlags and lock token used for the request. The resulting
 * token is derived from those values rather than read from the reply. CreateResponse checks the
 * header code and the AccessReply type before building the response.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    // UPDATE METADATA REPLY Message
    /*
     * Return status and new lock token on reply
     * +--------------------------------------+
     * |          MESSAGE HEADER              |
     * +--------------------------------------+
     */
    internal class UpdateMetadataResponse : Response
    {
        /// <summary>
        /// Set only on success: it holds either the caller's original token, or Empty when the
        /// request asked to unlock.
        /// </summary>
        public LockToken LockToken { get; private set; }

        public static async Task<UpdateMetadataResponse> ReadResponseAsync(Stream stream, PutFlags putFlags, LockToken originatingLockToken)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);
            return CreateResponse(replyHeaderBuffer, putFlags, originatingLockToken);
        }

        public static UpdateMetadataResponse ReadResponse(Stream stream, PutFlags putFlags, LockToken originatingLockToken)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);
            return CreateResponse(replyHeaderBuffer, putFlags, originatingLockToken);
        }

        private static UpdateMetadataResponse CreateResponse(byte[] replyHeaderBuffer, PutFlags putFlags, LockToken originatingLockToken)
        {
            MessageHeader hdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (hdr.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in update metadata response.", replyHeaderBuffer);
            }

            if (hdr.MessageType != MessageType.AccessReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in update metadata response.", replyHeaderBuffer);
            }

            UpdateMetadataResponse response = new UpdateMetadataResponse();

            // Param2 carries the gateway version and is recorded whatever the return code is,
            // failures included.
            response.GatewayVersion = hdr.Param2;
            // Any positive return code counts as success. If UnlockOnUpdate was not requested the
            // caller's original token is handed back; otherwise LockToken becomes Empty. For
            // example, putFlags UnlockOnUpdate with return code 1 gives Success and
            // LockToken.Empty.
            if (hdr.ReturnCode > 0)
            {
                response.ErrorCode = ErrorCode.Success;
                if ((putFlags & PutFlags.UnlockOnUpdate) == 0)
                {
                    response.LockToken = originatingLockToken;
                }
                else
                {
                    response.LockToken = LockToken.Empty;
                }
            }
            else if (hdr.ReturnCode == (int)ReturnCode.ObjectError)
            {
                response.ErrorCode = ErrorCode.OperationFailed;
            }
            else if (hdr.ReturnCode == (int)ReturnCode.VersionMismatch)
            {
                response.ErrorCode = ErrorCode.VersionMismatch;
            }
            else if (hdr.ReturnCode == (int)ReturnCode.ObjectLocked)
            {
                response.ErrorCode = ErrorCode.ObjectLocked;
            }
            else if (hdr.ReturnCode == (int)ReturnCode.ObjectNotFound)
            {
                response.ErrorCode = ErrorCode.ObjectNotFound;
            }
            else if (hdr.ReturnCode == (int)ReturnCode.NotLicensed)
            {
                response.ErrorCode = ErrorCode.NotLicensed;
            }
            else if (hdr.ReturnCode == (int)ReturnCode.NotAuthorized)
            {
                response.ErrorCode = ErrorCode.NotAuthorized;
            }
            else
            {
                throw new ProtocolViolationException($"Unexpected return code {hdr.ReturnCode} returned from server during put operation.");
            }

            return response;
        }
    }
}
