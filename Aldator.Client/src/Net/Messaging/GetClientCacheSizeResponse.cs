/*
 * Reads a gateway's reply that carries the maximum client cache size. Each of the four readers
 * receives one MessageHeader.Size block and checks the header code and the
 * GetMaxClientCacheSizeReply type. ReadResponse and ReadResponseAsync then return Param1 alone.
 * CheckResponse and CheckResponseAsync instead wrap all three parameters in a response object. No
 * return code is inspected, so every reply that passes both checks counts as a success.
 */
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class GetClientCacheSizeResponse : Response
    {
        /// <summary>
        /// These are raw header parameters copied from the reply. Param1 is the value the plain
        /// readers return.
        /// </summary>
        public uint Param1 { get; private set; }
        public uint Param2 { get; private set; }
        public uint Param3 { get; private set; }

        /// <summary>
        /// Returns only Param1 rather than a response object, so the caller gets no gateway version
        /// or error code from this path.
        /// </summary>
        public new static async Task<uint> ReadResponseAsync(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            // A mismatched header code or message type throws through the helper, which is given
            // the raw header bytes.
            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);			
            if(replyHdr.Code != MessageHeaderCode.MessageHeader)
				MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in Host ID response.", replyHeaderBuffer);

			if (replyHdr.MessageType != MessageType.GetMaxClientCacheSizeReply)
				MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in Host ID response.", replyHeaderBuffer);

			return replyHdr.Param1;
		}
		
        /// <summary>
        /// Public function to read a response from a particular stream (blocking).
        /// </summary>
        /// <param name="stream"></param>
        public new static uint ReadResponse(Stream stream)
        {
            // Does the same steps as ReadResponseAsync, but blocks until the whole header has
            // arrived.
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
			MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHdr.Code != MessageHeaderCode.MessageHeader)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in Host ID response.", replyHeaderBuffer);

            if (replyHdr.MessageType != MessageType.GetMaxClientCacheSizeReply)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in Host ID response.", replyHeaderBuffer);

            return replyHdr.Param1;
        }

        /// <summary>
        /// Builds a full response object. ErrorCode is set to Success without consulting the
        /// header's return code.
        /// </summary>
        public new static async Task<GetClientCacheSizeResponse> CheckResponseAsync(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHdr.Code != MessageHeaderCode.MessageHeader)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in Host ID response.", replyHeaderBuffer);

            if (replyHdr.MessageType != MessageType.GetMaxClientCacheSizeReply)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in Host ID response.", replyHeaderBuffer);

            // Param2 fills both Param2 and GatewayVersion, the same field AcquireLockResponse
            // reads the gateway version from.
            return new GetClientCacheSizeResponse
            {
                ErrorCode = ErrorCode.Success,
                Param1 = replyHdr.Param1,
                Param2 = replyHdr.Param2,
                Param3 = replyHdr.Param3,
                GatewayVersion = replyHdr.Param2
            };
        }

        /// <summary>
        /// Public function to read a response from a particular stream (blocking).
        /// </summary>
        /// <param name="stream"></param>
        public new static GetClientCacheSizeResponse CheckResponse(Stream stream)
        {
            // Blocking twin of CheckResponseAsync. The validation and the resulting object are
            // identical.
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHdr.Code != MessageHeaderCode.MessageHeader)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in Host ID response.", replyHeaderBuffer);

            if (replyHdr.MessageType != MessageType.GetMaxClientCacheSizeReply)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in Host ID response.", replyHeaderBuffer);

            return new GetClientCacheSizeResponse
            {
                ErrorCode = ErrorCode.Success,
                Param1 = replyHdr.Param1,
                Param2 = replyHdr.Param2,
                Param3 = replyHdr.Param3,
                GatewayVersion = replyHdr.Param2
            };
        }

    }
}
