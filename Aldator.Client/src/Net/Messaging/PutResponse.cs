/*
 * Reads the fixed-size reply to a put and turns it into a PutResponse. Both readers receive
 * exactly one message header, then CreateResponse checks the header's code and type and maps its
 * return code. Positive codes are successes that set the version, lock token and result flags. The
 * listed negative codes become error codes, and any other code throws. The put flags and lock
 * token sent with the request are needed to interpret the reply.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    class PutResponse : Response
    {
        // Server to client

        public VersionToken Version { get; private set; }
        public LockToken LockToken { get; private set; }
        public PutResultFlags PutResultFlags { get; private set; }

        /// <summary>
        /// RecvAsync reads exactly MessageHeader.Size bytes and throws an IOException if the stream
        /// ends first.
        /// </summary>
        public static async Task<PutResponse> ReadResponseAsync(Stream stream, PutFlags putFlags, LockToken originatingLockToken)
        {
            byte[] buffer = new byte[MessageHeader.Size];
            await stream.RecvAsync(buffer, MessageHeader.Size).ConfigureAwait(false);
            
            return CreateResponse(buffer, putFlags, originatingLockToken);
        }

        public static PutResponse ReadResponse(Stream stream, PutFlags putFlags, LockToken originatingLockToken)
        {
            byte[] buffer = new byte[MessageHeader.Size];
            stream.Recv(buffer, MessageHeader.Size);
            
            return CreateResponse(buffer, putFlags, originatingLockToken);
        }

        private static PutResponse CreateResponse(byte[] replyHeaderBuffer, PutFlags putFlags, 
            LockToken originatingLockToken)
        {
            MessageHeader replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);

            // Validate the version of the gateway header.
            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                // The helper always throws, so an invalid header never reaches the parsing below.
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in put response.", replyHeaderBuffer);
            }

            if (replyHeader.MessageType != MessageType.AccessReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in put response.", replyHeaderBuffer);
            }

            PutResponse response = new PutResponse();
            // Param2 of the reply carries the gateway version. On success, Param1 carries the
            // object version.
            response.GatewayVersion = replyHeader.Param2;

            // -6 = notLicensed

            if (replyHeader.ReturnCode > 0)
            {
                // Every positive return code counts as success.
                response.ErrorCode = Net.ErrorCode.Success;
                response.Version = new VersionToken(replyHeader.Param1);
                if ((putFlags & PutFlags.UnlockOnUpdate) != 0)
                {
                    // the server removed the lock.
                    response.LockToken = LockToken.Empty;
                }
                else
                {
                    // server either did not return a lock ticket or did return the ticket this client specified in the request.
                    response.LockToken = originatingLockToken;
                }

                // Codes 6, 7 and 8 set PutSuccessLocalOnly and are rewritten to 1, 2 and 3, so the
                // checks below treat each the same as its base code. For example, 7 becomes 2 and
                // reports ObjCreated for a put without existence flags.
                if (replyHeader.ReturnCode == 6)
                {
                    replyHeader.ReturnCode = 1;
                    response.PutResultFlags |= Net.PutResultFlags.PutSuccessLocalOnly;
                }
                else if (replyHeader.ReturnCode == 7)
                {
                    replyHeader.ReturnCode = 2;
                    response.PutResultFlags |= Net.PutResultFlags.PutSuccessLocalOnly;
                }
                else if (replyHeader.ReturnCode == 8)
                {
                    replyHeader.ReturnCode = 3;
                    response.PutResultFlags |= Net.PutResultFlags.PutSuccessLocalOnly;
                }

                // The caller's existence flags decide between updated and created first. Without
                // them, 2 means created and 3 means updated. Any other code is accepted only for a
                // LockOnCreate put, which takes the returned ticket, and otherwise throws.
                if ((putFlags & PutFlags.ObjMustExist) != 0)
                {
                    response.PutResultFlags |= Net.PutResultFlags.ObjUpdated;
                }
                else if ((putFlags & PutFlags.ObjMustNotExist) != 0)
                {
                    response.PutResultFlags |= Net.PutResultFlags.ObjCreated;
                }
                else if (replyHeader.ReturnCode == 2)
                {
                    response.PutResultFlags |= Net.PutResultFlags.ObjCreated;
                }
                else if (replyHeader.ReturnCode == 3)
                {
                    response.PutResultFlags |= Net.PutResultFlags.ObjUpdated;
                }
                else if ((putFlags & PutFlags.LockOnCreate) != 0)
                {
                    response.LockToken = new LockToken(replyHeader.LockTicket);
                    LockToken.ValidateResponseToken(originatingLockToken, response.LockToken);
                }
                else
                {
                    throw new ProtocolViolationException(
                        "Unexpected return code in response header during put operation.");
                }

                // When a LockOnCreate put created the object, the server's ticket becomes the
                // response token and is checked against the caller's token. This also covers the
                // ObjMustNotExist path, which never reaches the LockOnCreate branch above.
                if ((putFlags & PutFlags.LockOnCreate) != 0 && (response.PutResultFlags & Net.PutResultFlags.ObjCreated) != 0)
                {
                    response.LockToken = new LockToken(replyHeader.LockTicket);
                    LockToken.ValidateResponseToken(originatingLockToken, response.LockToken);
                }
            }
            else if (replyHeader.ReturnCode == -1)
            {
                // Both -1 and -21 map to OperationFailed.
                response.ErrorCode = Net.ErrorCode.OperationFailed;
            }
            else if (replyHeader.ReturnCode == -3)
            {
                response.ErrorCode = Net.ErrorCode.LowMemory;
            }
            else if (replyHeader.ReturnCode == -7)
            {
                response.ErrorCode = Net.ErrorCode.NotReady;
            }
            else if (replyHeader.ReturnCode == -10)
            {
                response.ErrorCode = Net.ErrorCode.VersionMismatch;
            }
            else if (replyHeader.ReturnCode == -2)
            {
                response.ErrorCode = Net.ErrorCode.ObjectLocked;
            }
            else if (replyHeader.ReturnCode == -4)
            {
                response.ErrorCode = Net.ErrorCode.ObjectNotFound;
            }
            else if (replyHeader.ReturnCode == -11)
            {
                response.ErrorCode = Net.ErrorCode.ObjectAlreadyExists;
            }
            else if (replyHeader.ReturnCode == -6)
            {
                response.ErrorCode = Net.ErrorCode.NotLicensed;
            }
            else if (replyHeader.ReturnCode == -12)
            {
                // bad property spec, this is exposed to the user API
                throw new ArgumentException("Invalid property spec");
            }
            else if (replyHeader.ReturnCode == -14)
            {
                response.ErrorCode = Net.ErrorCode.NotAuthorized;
            }
            else if (replyHeader.ReturnCode == -21)
            {
                response.ErrorCode = Net.ErrorCode.OperationFailed;
            }
            else if (replyHeader.ReturnCode == -17)
            {
                response.ErrorCode = Net.ErrorCode.LocalStoreNameNotSet;
            }
            else
            {
                // Any unlisted code, including 0, is a protocol violation.
                throw new ProtocolViolationException(
                    String.Format("Unexpected return code {0} returned from server during put operation.",
                    replyHeader.ReturnCode));
            }

            // An error reply sets only ErrorCode and GatewayVersion, while Version, LockToken and
            // PutResultFlags keep their default values.
            return response;
        }
    }
}
