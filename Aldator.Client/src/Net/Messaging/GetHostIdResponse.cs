/*
 * Reads the gateway's host address reply by receiving one header block. It checks the block for
 * the header code and the HostIpReply type, then converts Param1 into an IPAddress.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal class GetHostIdResponse
    {
        public static async Task<IPAddress> ReadResponseAsync(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            // Both readers reject a wrong header code or message type through the helper's
            // protocol exception before touching Param1.
            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);			
            if(replyHdr.Code != MessageHeaderCode.MessageHeader)
				MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in Host ID response.", replyHeaderBuffer);

			if (replyHdr.MessageType != MessageType.HostIpReply)
				MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in Host ID response.", replyHeaderBuffer);

			// HostToNetworkOrder reorders Param1's bytes into the order that IPAddress(long)
			// expects. Masking with the unsigned 0xFFFFFFFF widens to long and drops the sign bits
			// that a negative int would spread. On a little-endian host, Param1 0x0A000001 becomes
			// 0x0100000A, which reads as 10.0.0.1.
			return new IPAddress(IPAddress.HostToNetworkOrder((int)replyHdr.Param1) & 0xFFFFFFFF); // be aware of sign extension!
		}
		
        /// <summary>
        /// Public function to read a response from a particular stream (blocking).
        /// </summary>
        /// <param name="stream"></param>
        public static IPAddress ReadResponse(Stream stream)
        {
			byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
			MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if(replyHdr.Code != MessageHeaderCode.MessageHeader)
				MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in Host ID response.", replyHeaderBuffer);

			if (replyHdr.MessageType != MessageType.HostIpReply)
				MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in Host ID response.", replyHeaderBuffer);

			// Same conversion as the async reader, so both paths produce the same address for a
			// given Param1.
			return new IPAddress(IPAddress.HostToNetworkOrder((int) replyHdr.Param1) & 0xFFFFFFFF); // be aware of sign extension!
		}
    }
}
