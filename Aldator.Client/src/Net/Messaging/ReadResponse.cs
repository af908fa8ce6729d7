/*
 * Parses the reply to a read request into a ReadResponse: a header, followed by the object bytes
 * only when the read succeeded and DataLength is above zero. HeaderBytesToReadResponse checks the
 * header, maps the listed server return codes to ErrorCode values, and for any other non-negative
 * code decodes the version, result flags and lock token. The ReadFlags used for the request must
 * be passed in, because they decide how ReturnCode is read: with ReadAndLock it is the lock
 * ticket, otherwise it must be 1 or 5. The synchronous and async paths differ only in how bytes
 * are received.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class ReadResponse : Response
    {
        public VersionToken Version { get; set; }

        public LockToken LockToken { get; set; }

        public ReadResultFlags ResultFlags { get; set; }

        /// <summary>
        /// Stays null when the read fails or the reply has no data portion.
        /// </summary>
        public byte[] ObjectData { get; set; }

        public static async Task<ReadResponse> ReadReadResponseAsync(Stream stream, ReadFlags readFlags)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            var response = HeaderBytesToReadResponse(replyHeaderBuffer, readFlags);

            // On an error code nothing past the header is read from the stream.
            if (response.ErrorCode == ErrorCode.Success)
            {
                if (response.DataLength > 0)
                {
                    response.ObjectData = await ReadDataAsync(stream, response.DataLength).ConfigureAwait(false);
                }
            }

            return response;
        }

        public static ReadResponse ReadReadResponse(Stream stream, ReadFlags readFlags)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            var response = HeaderBytesToReadResponse(replyHeaderBuffer, readFlags);

            if (response.ErrorCode == ErrorCode.Success)
            {
                if (response.DataLength > 0)
                {
                    response.ObjectData = ReadData(stream, response.DataLength);
                }
            }

            return response;
        }

        private static ReadResponse HeaderBytesToReadResponse(byte[] messageHeaderBytes, ReadFlags readFlags)
        {
            var response = new ReadResponse();
            var replyHeader = MessageHeader.Deserialize(messageHeaderBytes);

            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in read response.", messageHeaderBytes);
            }

            if (replyHeader.MessageType != MessageType.AccessReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in read response.", messageHeaderBytes);
            }

            // Named error codes map directly; any other negative code throws, and any non-negative
            // code counts as success.
            var returnCode = (ReturnCode)replyHeader.ReturnCode;
            switch (returnCode)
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

                case ReturnCode.NoMemory:
                    response.ErrorCode = ErrorCode.LowMemory;
                    break;

                case ReturnCode.ReadPending:
                    response.ErrorCode = ErrorCode.ObjectReading;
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

                case ReturnCode.NotImplemented:
                    response.ErrorCode = ErrorCode.NotImplemented;
                    break;

                case ReturnCode.NotLicensed:
                    response.ErrorCode = ErrorCode.NotLicensed;
                    break;

                default:
                    if (replyHeader.ReturnCode < 0)
                    {
                        throw new NotImplementedException(
                            $"Unexpected error code {replyHeader.ReturnCode} returned in server's read response");
                    }

                    response.ErrorCode = ErrorCode.Success;
                    response.DataLength = replyHeader.DataLength;
                    response.Version = new VersionToken(replyHeader.Param1);
                    // A return code of 5 still succeeds, but marks the data as possibly stale.
                    if (replyHeader.ReturnCode == 5)
                    {
                        response.ResultFlags |= ReadResultFlags.DataMayBeStale;
                    }

                    // The incomplete-list bit in Param3 is reported only when event notifications
                    // were requested, while the MMF-key bit is reported regardless of the flags.
                    var param3ReadResultFlags = (Param3ReadResultFlags)replyHeader.Param3;
                    if (readFlags.HasFlag(ReadFlags.ReadEventNotifications) &&
                        param3ReadResultFlags.HasFlag(Param3ReadResultFlags.EventNotificationsIncomplete))
                    {
                        response.ResultFlags |= ReadResultFlags.ListIncomplete;
                    }
                    if (param3ReadResultFlags.HasFlag(Param3ReadResultFlags.ResultIsMmfKey))
                    {
                        response.ResultFlags |= ReadResultFlags.DataIsMmfKey;
                    }

                    // Read the lock ticket if present
                    if ((readFlags & ReadFlags.ReadAndLock) != 0)
                    {
                        // With ReadAndLock the return code carries the lock ticket, so a code of 7
                        // gives LockToken(7); without ReadAndLock the same 7 fails the check below
                        // with ProtocolViolationException.
                        response.LockToken = new LockToken(replyHeader.ReturnCode);
                    }
                    else
                    {
                        response.LockToken = LockToken.Empty;
                        if (replyHeader.ReturnCode != 1 && replyHeader.ReturnCode != 5)
                        {
                            throw new ProtocolViolationException("Server returned lock ticket when no lock was requested.");
                        }
                    }

                    break;
            }

            // get the gateway version 
            response.GatewayVersion = replyHeader.Param2;
            return response;
        }

        private static async Task<byte[]> ReadDataAsync(Stream stream, uint dataLength)
        {
            // Rejected before allocating, because the receive helper takes an int count;
            // 0x80000000, for example, throws here.
            if (dataLength > int.MaxValue)
            {
                throw new ProtocolViolationException("Invalid data length in read response.");
            }

            // Retrieve the object data
            var objectBuffer = new byte[dataLength];
            await MessagingHelper.RecvAsync(stream, objectBuffer, (int)dataLength).ConfigureAwait(false);
            return objectBuffer;
        }

        private static byte[] ReadData(Stream stream, uint dataLength)
        {
            if (dataLength > int.MaxValue)
            {
                throw new ProtocolViolationException("Invalid data length in read response.");
            }

            // Retrieve the object data
            var objectBuffer = new byte[dataLength];
            MessagingHelper.Recv(stream, objectBuffer, (int)dataLength);
            return objectBuffer;
        }
    }
}
