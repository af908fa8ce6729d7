/*
 * Reads a gateway's reply to a lock acquisition and turns it into an AcquireLockResponse. The
 * async reader and the blocking reader each receive exactly one MessageHeader.Size block from the
 * stream. Both pass that block to CreateResponse, which checks the header code and the AccessReply
 * type, records the gateway version and maps the return code. Listed failure codes become
 * ErrorCode values. Any other code counts as success, and the code itself becomes the granted lock
 * token.
 */
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Represents an acquire lock response sent from a gateway to a client.
    /// </summary>
    internal class AcquireLockResponse : Response
    {
        /// <summary>
        /// Gets the read lock token.
        /// </summary>
        public LockToken LockToken { get; private set; }

        /// <summary>
        /// Public function to read a response from a particular stream (asynchronous).
        /// </summary>
        /// <param name="stream"></param>
        public new static async Task<AcquireLockResponse> ReadResponseAsync(Stream stream)
        {
            // The reply is a bare header, so no payload bytes are read after it.
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            return CreateResponse(replyHeaderBuffer);
        }

        /// <summary>
        /// Public function to read a response from a particular stream (blocking).
        /// </summary>
        /// <param name="stream"></param>
        public new static AcquireLockResponse ReadResponse(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            return CreateResponse(replyHeaderBuffer);
        }

        /// <summary>
        /// Shared by both readers, so the async and blocking paths always interpret a reply the
        /// same way.
        /// </summary>
        private static AcquireLockResponse CreateResponse(byte[] replyHeaderBuffer)
        {
            var response = new AcquireLockResponse();

            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);
            // A wrong header code or message type ends the read through the helper's protocol
            // exception, which receives the raw header bytes.
            if (replyHdr.Code != MessageHeaderCode.MessageHeader)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in acquire lock response.", replyHeaderBuffer);

            if (replyHdr.MessageType != MessageType.AccessReply)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in acquire lock response.", replyHeaderBuffer);

            // Set before the return code is inspected, so failure responses report the gateway
            // version too.
            response.GatewayVersion = replyHdr.Param2;

            // Each listed ReturnCode maps to one ErrorCode. ObjectError is widened to
            // OperationFailed, and ReadPending becomes ObjectReading.
            switch ((ReturnCode)replyHdr.ReturnCode)
            {
                case ReturnCode.ObjectNotFound:
                    response.ErrorCode = ErrorCode.ObjectNotFound;
                    break;

                case ReturnCode.ObjectError:
                    response.ErrorCode = ErrorCode.OperationFailed;
                    break;

                case ReturnCode.ObjectLocked:
                    response.ErrorCode = ErrorCode.ObjectLocked;
                    break;

                case ReturnCode.NotAuthorized:
                    response.ErrorCode = ErrorCode.NotAuthorized;
                    break;

                case ReturnCode.LocalNameNotSet:
                    response.ErrorCode = ErrorCode.LocalStoreNameNotSet;
                    break;

                case ReturnCode.RemoteAccessError:
                    response.ErrorCode = ErrorCode.CantAccessRemoteStore;
                    break;

                case ReturnCode.NoActiveRemoteStore:
                    response.ErrorCode = ErrorCode.NoActiveRemoteStores;
                    break;

                case ReturnCode.ReadPending:
                    response.ErrorCode = ErrorCode.ObjectReading;
                    break;

                case ReturnCode.NotImplemented:
                    response.ErrorCode = ErrorCode.NotImplemented;
                    break;

                case ReturnCode.NotLicensed:
                    response.ErrorCode = ErrorCode.NotLicensed;
                    break;

                // Any code not listed above, including a negative one, is treated as success. The
                // return code value itself is wrapped as the lock token, so a return code of 42
                // gives a LockToken built from 42.
                default:
                    response.ErrorCode = ErrorCode.Success;
                    response.LockToken = new LockToken(replyHdr.ReturnCode);
                    break;
            }

            return response;
        }
    }
}
