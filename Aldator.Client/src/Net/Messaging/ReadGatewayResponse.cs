/*
 * Reads the server's reply to a gateway-list request and returns the gateways keyed by IP address.
 * The reply is a header whose Param1 holds the gateway count, followed by that many records of
 * GatewayMessage.ExpectedMsgSize bytes each. The header must be read and checked first, because
 * the count decides how many more bytes to receive. The synchronous and async paths differ only in
 * how bytes are received; both share GetDataLength and FromBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class ReadGatewayResponse
    {
        public static async Task<Dictionary<IPAddress, GatewayMessage>> ReadResponseAsync(Stream stream)
        {
            // The count must come from the header before the body can be sized and read.
            var gatewayCount = await ReadHeaderAsync(stream).ConfigureAwait(false);
            return await ReadGatewaysAsync(stream, gatewayCount).ConfigureAwait(false);
        }

        public static Dictionary<IPAddress, GatewayMessage> ReadResponse(Stream stream)
        {
            var gatewayCount = ReadHeader(stream);
            return ReadGateways(stream, gatewayCount);
        }

        private static async Task<int> ReadHeaderAsync(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);
            var replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);
            // On a wrong header code or message type the helper is called with the raw header
            // bytes for the error report.
            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in read gateways response.",
                    replyHeaderBuffer);
            }

            if (replyHeader.MessageType != MessageType.GatewayListReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in read gateways response.",
                    replyHeaderBuffer);
            }

            // The cast is unchecked, so a Param1 above int.MaxValue becomes negative: 0x80000000
            // turns into int.MinValue and is then rejected by GetDataLength.
            return (int)replyHeader.Param1;
        }

        /// <summary>
        /// Same checks as ReadHeaderAsync, but receiving synchronously.
        /// </summary>
        private static int ReadHeader(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);
            var replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in read gateways response.",
                    replyHeaderBuffer);
            }

            if (replyHeader.MessageType != MessageType.GatewayListReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in read gateways response.",
                    replyHeaderBuffer);
            }

            return (int)replyHeader.Param1;
        }

        private static async Task<Dictionary<IPAddress, GatewayMessage>> ReadGatewaysAsync(Stream stream,
            int gatewayCount)
        {
            var dataLength = GetDataLength(gatewayCount);
            var gatewayBuffer = new byte[dataLength];
            await MessagingHelper.RecvAsync(stream, gatewayBuffer, dataLength).ConfigureAwait(false);
            return FromBytes(gatewayBuffer, gatewayCount, dataLength);
        }

        private static Dictionary<IPAddress, GatewayMessage> ReadGateways(Stream stream, int gatewayCount)
        {
            var dataLength = GetDataLength(gatewayCount);
            var gatewayBuffer = new byte[dataLength];
            MessagingHelper.Recv(stream, gatewayBuffer, dataLength);
            return FromBytes(gatewayBuffer, gatewayCount, dataLength);
        }

        /// <summary>
        /// The upper bound keeps the multiplication below from overflowing int, since any count up
        /// to int.MaxValue divided by the record size gives a product no larger than int.MaxValue;
        /// a count of 0 yields a zero-length body and an empty dictionary.
        /// </summary>
        private static int GetDataLength(int gatewayCount)
        {
            if (gatewayCount < 0 || gatewayCount > int.MaxValue / GatewayMessage.ExpectedMsgSize)
            {
                throw new ProtocolViolationException("Invalid gateway count in response.");
            }

            return gatewayCount * GatewayMessage.ExpectedMsgSize;
        }

        private static Dictionary<IPAddress, GatewayMessage> FromBytes(byte[] bytes, int count, int dataLength)
        {
            // Re-checks that the length is a whole number of records and that the record count
            // matches the count taken from the header.
            if (dataLength % GatewayMessage.ExpectedMsgSize != 0)
            {
                throw new ProtocolViolationException("Unexpected gateway response length.");
            }

            if (dataLength / GatewayMessage.ExpectedMsgSize != count)
            {
                throw new ProtocolViolationException("Gateway count mismatch in response.");
            }

            // Presized to the expected count so no rehashing happens while filling.
            var gateways = new Dictionary<IPAddress, GatewayMessage>(count);
            var b = new BinaryReader(new MemoryStream(bytes));
            for (var i = 0; i < count; i++)
            {
                // Each GatewayMessage reads one record from the shared reader, advancing it to the
                // next record.
                var gw = new GatewayMessage(b);
                // Dictionary.Add throws ArgumentException if two records carry the same IP
                // address.
                gateways.Add(gw.Ip, gw);
            }

            return gateways;
        }
    }
}
