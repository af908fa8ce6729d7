/*
 * Builds and sends a header-only AsyncRequest message. The message carries the event cookie, plus
 * the disposition and key of the last handled event, back to the server. The async and blocking
 * writers both fill the header through InitMessageHeader, serialize it into a fresh
 * MessageHeader.Size buffer, write it and flush.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class AsyncRequest
    {
		public static async Task WriteToStreamAsync(Stream stream, ulong eventCookie, AsyncEventDiposition lastResult, ObjectKey lastKey, bool isLocalConnection, CancellationToken cancellationToken)
		{
			var hdr = new MessageHeader();
			InitMessageHeader(ref hdr, eventCookie, lastResult, lastKey, isLocalConnection);
			var headerBuffer = new byte[MessageHeader.Size];
			MessageHeader.Serialize(hdr, headerBuffer);

            await stream.WriteAsync(headerBuffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
		}

		public static void WriteToStream(Stream stream, ulong eventCookie, AsyncEventDiposition lastResult, ObjectKey lastKey, bool isLocalConnection)
		{
			var hdr = new MessageHeader();
			InitMessageHeader(ref hdr, eventCookie, lastResult, lastKey, isLocalConnection);
			var headerBuffer = new byte[MessageHeader.Size];
			MessageHeader.Serialize(hdr, headerBuffer);

            stream.Write(headerBuffer, 0, MessageHeader.Size);
			stream.Flush();
        }

        /// <summary>
        /// Fills a header that has just been created. The flag is assigned rather than OR-ed
        /// because no other flags are set yet.
        /// </summary>
        public static void InitMessageHeader(ref MessageHeader hdr, ulong eventCookie, AsyncEventDiposition lastResult, ObjectKey lastKey, bool isLocalConnection)
		{
            if (isLocalConnection)
            {
				hdr.MessageFlags = MessageHeaderFlags.LocalClient;
            }

			hdr.Code = MessageHeaderCode.MessageHeader;
			hdr.Version = MessageHeader.MessageHeaderVersion;
			hdr.ProcessId = ClientInfo.ProcessId;
			hdr.InitCount = 1;
			hdr.ClientVersion = 328;
			hdr.MessageType = MessageType.AsyncRequest;
			// The previous event's key and its disposition, cast to uint into Param1, tell the
			// server how the last event was handled.
			hdr.Key = lastKey;
			hdr.Param1 = (uint)lastResult;
			hdr.Cookie = eventCookie;
		}
    }
}
