/*
 * Sends a header-only ClearStoreRequest naming the app in Param1. TotalLength and DataLength are
 * zero because no payload follows the header. The async and blocking writers share
 * InitMessageHeader and flush after writing.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class ClearRequest
    {
		public static async Task WriteToStreamAsync(Stream stream, uint appId, bool isLocalClient, CancellationToken cancellationToken)
		{
            var hdr = new MessageHeader();
			InitMessageHeader(ref hdr, appId, isLocalClient);
			var headerBuffer = new byte[MessageHeader.Size];
			MessageHeader.Serialize(hdr, headerBuffer);

            await stream.WriteAsync(headerBuffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

		public static void WriteToStream(Stream stream, uint appId, bool isLocalClient)
		{
            var hdr = new MessageHeader();
			InitMessageHeader(ref hdr, appId, isLocalClient);
			var headerBuffer = new byte[MessageHeader.Size];
			MessageHeader.Serialize(hdr, headerBuffer);

			stream.Write(headerBuffer, 0, MessageHeader.Size);
			stream.Flush();
        }

        /// <summary>
        /// Other header fields keep their defaults; the local-client flag is OR-ed in last, onto
        /// any flags already present.
        /// </summary>
        private static void InitMessageHeader(ref MessageHeader hdr, uint appId, bool isLocalClient)
        {
			hdr.Code = MessageHeaderCode.MessageHeader;
			hdr.Version = MessageHeader.MessageHeaderVersion;
			hdr.ProcessId = ClientInfo.ProcessId;
			hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.Param1 = appId;
			hdr.MessageType = MessageType.ClearStoreRequest;
            hdr.TotalLength = 0;
			hdr.DataLength = 0;

			if (isLocalClient)
			{
				hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
			}
        }
    }
}
