/*
 * Sends a request that updates an object's stored metadata, optionally including its timeout and
 * lock state. Both writers fill a fresh header through InitMessageHeader and serialize it. They
 * then write the header followed by the serialized metadata and flush once at the end. The async
 * writer passes its cancellation token to both writes. TotalLength and the body write both use
 * SydavanObjMetadata.Size, so the announced length and the sent length match.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    // UPDATE METADATA Message
    /*
	 * Update cached object metadata such as timeout and lock with optional action.
	 * +---------------------------------------+
	 * |          MESSAGE HEADER               |
	 * |          METADATA	                   |
	 * +---------------------------------------+
     *    
     *    Header fields for Update Metadata:
     *       - MessageHeaderFlags.LocalClient optionally
     *       - LockToken is carried in the LockTicket field
     *       - TotalLength = SydavanObjMetadata.Size
     *       - ReturnCode carries the timeout if PutFlags.UpdateTimeout is set.
     *       - Param1 carries flags Param1PutFlags
     *       - Param2 not used
	 */
    internal static class UpdateMetadataRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, ObjectKey key, SydavanObjMetadata sydavanObjMetadata, LockToken lockToken, PutFlags flags, bool isLocalClient, CancellationToken cancellationToken)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, ref sydavanObjMetadata, lockToken, flags, isLocalClient);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            byte[] metadataBuffer = SydavanObjMetadata.Serialize(sydavanObjMetadata);

            await stream.WriteAsync(hdrBytes, 0, hdrBytes.Length, cancellationToken).ConfigureAwait(false);
            // Only the first SydavanObjMetadata.Size bytes of the serialized buffer are written,
            // matching the TotalLength in the header.
            await stream.WriteAsync(metadataBuffer, 0, SydavanObjMetadata.Size, cancellationToken).ConfigureAwait(false);

            // One flush after both writes pushes the header and the body out before the caller
            // waits for the reply.
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, ObjectKey key, SydavanObjMetadata sydavanObjMetadata, LockToken lockToken, PutFlags flags, bool isLocalClient)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, ref sydavanObjMetadata, lockToken, flags, isLocalClient);

            var hdrBytes = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, hdrBytes);

            byte[] metadataBuffer = SydavanObjMetadata.Serialize(sydavanObjMetadata);

            stream.Write(hdrBytes, 0, hdrBytes.Length);
            stream.Write(metadataBuffer, 0, SydavanObjMetadata.Size);

            stream.Flush();
        }

        public static void InitMessageHeader(ref MessageHeader hdr, ref ObjectKey key, ref SydavanObjMetadata sydavanObjMetadata, LockToken lockToken, PutFlags flags, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.UpdateMetadata;
            hdr.Key = key;
            hdr.Cookie = 0;
            hdr.TotalLength = (uint)SydavanObjMetadata.Size;
            hdr.DataLength = 0;

            // With an empty lock token, LockTicket keeps the value of the fresh header.
            if (!lockToken.IsEmpty)
            {
                hdr.LockTicket = (uint)lockToken;
            }

            // PutFlags are translated into the wire-level Param1PutFlags. UpdateTimeout becomes
            // UpdateAbsoluteTimeout and UnlockOnUpdate maps to its same-named bit. With neither
            // flag, Param1 is None.
            var param1PutFlags = Param1PutFlags.None;

            if (flags.HasFlag(PutFlags.UpdateTimeout))
            {
                param1PutFlags |= Param1PutFlags.UpdateAbsoluteTimeout;
                // unchecked keeps the int cast from throwing in a checked context when the timeout
                // doesn't fit an int, so its low 32 bits reach ReturnCode unchanged. Without
                // UpdateTimeout, ReturnCode is not touched.
                hdr.ReturnCode = unchecked((int)sydavanObjMetadata.Timeout);
            }

            if (flags.HasFlag(PutFlags.UnlockOnUpdate))
            {
                param1PutFlags |= Param1PutFlags.UnlockOnUpdate;
            }

            hdr.Param1 = (uint)param1PutFlags;
            hdr.Param2 = 0;

            if (isLocalClient)
            {
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }
        }
    }
}
