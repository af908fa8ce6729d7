/*
 * Builds and sends the header-only request for one object's metadata. An async writer and a
 * blocking writer share InitMessageHeader, and each writes a MessageHeader.Size buffer followed by
 * a flush.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class GetMetadataRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, ObjectKey key, bool isLocalClient, CancellationToken cancellationToken)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, isLocalClient);
            byte[] hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            await stream.WriteAsync(hdrBytes, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, ObjectKey key, bool isLocalClient)
        {
            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, isLocalClient);
            byte[] hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            stream.Write(hdrBytes, 0, MessageHeader.Size);
            stream.Flush();
        }


        /// <summary>
        /// Data lengths and both parameters are zeroed, so the header carries no payload and no
        /// options unless the management-key branch below adds them.
        /// </summary>
        public static void InitMessageHeader(ref MessageHeader hdr, ref ObjectKey key, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.ReadMetadata;
            hdr.Key = key;
            hdr.Cookie = 0;
            hdr.TotalLength = 0;
            hdr.DataLength = 0;
            hdr.Param1 = 0;
            hdr.Param2 = 0;

            if (isLocalClient)
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;

            // For a management key, the application-space part is cleared from the key stored in
            // the header. AuthTicket is set to all ones. Param2 gains the bit value 8 and, having
            // been zeroed above, ends as exactly 8.
            if (key.IsManagementKey)
            {
                hdr.Key = hdr.Key.ClearAppSpaceKey();
                hdr.Param2 |= 8u;
                hdr.AuthTicket = uint.MaxValue;
            }

        }
    }
}
