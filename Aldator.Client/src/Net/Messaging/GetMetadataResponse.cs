/*
 * Reads a gateway's reply to a metadata request in three parts: a header, then on success a
 * fixed-size SydavanObjMetadata block, then any parent keys beyond the two held in that block.
 * SydavanObjMetadata mirrors the block's byte layout and is copied to and from byte arrays through
 * pinned handles and marshalling. GetMetadataResponse has async and blocking readers that share
 * CreateResponse for header checks and return-code mapping. The metadata block and extra keys are
 * read only when that mapping yields Success, so a failure reply is consumed as a bare header.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Represents the metadata of a stored object.
    /// </summary>
    internal struct SydavanObjMetadata
    {
        /// <summary>
        /// IndexSpec is sized from these two constants: 8 entries of 40 bytes give a 320-byte
        /// inline buffer.
        /// </summary>
        private const int SOSSLIB_DEF_MAX_INDEX = 8;
        private const int SYDAVAN_INDEX_SPEC_SIZE = 40;

        /// <summary>
        /// Size is the marshalled size of the whole struct, which is the number of bytes the
        /// readers take from the stream and the only length Deserialize accepts. Fields are laid
        /// out sequentially in declaration order, so reordering or retyping any field changes which
        /// bytes each field is read from.
        /// </summary>
        public static readonly int Size = System.Runtime.InteropServices.Marshal.SizeOf<SydavanObjMetadata>();

		/// <summary>
		/// Index specification.
		/// </summary>
		/// <remarks>Unused.</remarks>
		public unsafe fixed byte IndexSpec[SOSSLIB_DEF_MAX_INDEX * SYDAVAN_INDEX_SPEC_SIZE];

        /// <summary>
        /// Object size.
        /// </summary>
        /// <remarks>Unused.</remarks>
        public uint ObjectSize;

        /// <summary>
        /// Timeout.
        /// </summary>
        public uint Timeout;

        /// <summary>
        /// Timeout type.
        /// </summary>
        public TimeoutType TimeoutType;

        /// <summary>
        /// Allow LRU.
        /// </summary>
        public PreemptionPriority AllowLRU;

        /// <summary>
        /// Allow replication.
        /// </summary>
        public GeoServerPushPolicy AllowRepl;

        
        /// <summary>
		/// Backing store mode.
		/// </summary>
        public BackingStoreMode BackingStoreMode;

        /// <summary>
        /// Number of parents.
        /// </summary>
        public ushort NumParents;

        /// <summary>
        /// Has the object been marked immutable?
        /// </summary>
        public byte Immutable;

        /// <summary>
        /// Timeout granularity.
        /// </summary>
        public TimeoutGranularity TimeoutGranularity;

        /// <summary>
        /// Backing store timeout.
        /// </summary>
        /// <remarks>Not used at the moment.</remarks>
        public uint BackstoreTimeout;

        /// <summary>
        /// Coherency timeout.
        /// </summary>
        /// <remarks>Not used at the moment.</remarks>
        public uint CoherencyTimeout;

        /// <summary>
		/// Read Count.
		/// </summary>
		/// <remarks>Unused.</remarks>
		public uint ReadCount;

        /// <summary>
        /// Update count.
        /// </summary>
        /// <remarks>Unused.</remarks>
        public uint UpdateCount;

        /// <summary>
        /// Parent 1 key.
        /// </summary>
        public ObjectKey Parent1;

        /// <summary>
        /// Parent 2 key.
        /// </summary>
        public ObjectKey Parent2;

        /// <summary>
        /// Overwrite count.
        /// </summary>
        /// <remarks>RESERVED.</remarks>
        public uint TakeoverCount;

        /// <summary>
        /// Coherency policy.
        /// </summary>
        public GeoServerCoherencyPolicy GeoServerCoherencyPolicy;

        /// <summary>
        /// Replication status.
        /// </summary>
        /// <remarks>RESERVED.</remarks>
        public byte ReplicationStatus;

        /// <summary>
        /// Is the object a proxy?
        /// </summary>
        /// <remarks>Unused.</remarks>
        public byte IsProxy;

        /// <summary>
        /// Allow remote.
        /// </summary>
        public GeoServerPullPolicy AllowRemote;

        /// <summary>
        /// Create time (seconds epoch).
        /// </summary>
        public uint CreateTime;

        /// <summary>
        /// Last update time (seconds epoch).
        /// </summary>
        public uint UpdateTime;
        
		/// <summary>
		/// Rejects any buffer whose length differs from Size. It then pins the array so the
		/// marshaller can read the struct fields straight from its bytes without the collector
		/// moving it.
		/// </summary>
		public static SydavanObjMetadata Deserialize(byte[] bytes)
        {
            if (bytes.Length != Size)
            {
                throw new ArgumentException("Incorrect buffer size", nameof(bytes));
            }

            var pHandle = new System.Runtime.InteropServices.GCHandle();
            var metaData = new SydavanObjMetadata();

            try
            {
                pHandle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                // PtrToStructure copies the data field by field using the declared layout,
                // including the 320-byte IndexSpec and the two embedded parent keys.
                metaData = (SydavanObjMetadata)System.Runtime.InteropServices.Marshal.PtrToStructure(pHandle.AddrOfPinnedObject(), typeof(SydavanObjMetadata));
            }
            finally
            {
                // Freeing in finally unpins the array even when marshalling throws. The
                // IsAllocated check covers the case where Alloc itself never succeeded.
                if (pHandle.IsAllocated)
                {
                    pHandle.Free();
                }
            }

            return metaData;
        }

        /// <summary>
        /// Inverse of Deserialize. It allocates exactly Size bytes, pins them and lets the
        /// marshaller write the struct into them.
        /// </summary>
        public static byte[] Serialize(SydavanObjMetadata val)
        {
            byte[] buffer = new byte[Size];
            var pHandle = new System.Runtime.InteropServices.GCHandle();
            try
            {
                pHandle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
                // fDeleteOld is false because the freshly allocated buffer holds no earlier
                // structure to release.
                System.Runtime.InteropServices.Marshal.StructureToPtr(val, pHandle.AddrOfPinnedObject(), false);
                return buffer;
            }
            finally
            {
                if (pHandle.IsAllocated)
                    pHandle.Free();
            }

        }

    }

    /// <summary>
    /// Represents a get metadata response sent from a gateway to a client.
    /// </summary>
    internal class GetMetadataResponse : Response
    {
        /// <summary>
        /// Gets the metadata structure for the object read from the gateway.
        /// </summary>
        public SydavanObjMetadata SydavanObjMetadata { get; private set; }

        /// <summary>
        /// Gets the additional parent keys for the object read from the gateway.
        /// </summary>
        public ObjectKey[] AdditionalParentKeys { get; private set; }

        /// <summary>
        /// Gets or sets the read result flags.
        /// </summary>
        public ReadResultFlags ResultFlags { get; set; }

        /// <summary>
        /// Reads the header, the metadata block and the extra parent keys in that order, each
        /// directly after the previous one on the stream. With NumParents from 0 to 2, no extra
        /// keys are read and AdditionalParentKeys stays null.
        /// </summary>
        public new static async Task<GetMetadataResponse> ReadResponseAsync(Stream stream)
        {
            var response = await ReadHeaderAsync(stream).ConfigureAwait(false);
            if (response.ErrorCode == ErrorCode.Success)
            {
                response.SydavanObjMetadata = await ReadSydavanObjMetadataAsync(stream).ConfigureAwait(false);
                // Parent1 and Parent2 inside the block hold the first two parents, and only the
                // remainder follows as separate keys. For NumParents 5, three keys of
                // ObjectKey.Size bytes each are read.
                if (response.SydavanObjMetadata.NumParents > 2)
                {
                    int additionalParentKeyCount = response.SydavanObjMetadata.NumParents - 2;
                    response.AdditionalParentKeys = await ReadAdditionalParentKeysAsync(stream, additionalParentKeyCount).ConfigureAwait(false);
                }
            }

            return response;
        }

        /// <summary>
        /// Blocking counterpart of ReadResponseAsync, following the same sequence and the same
        /// NumParents rule.
        /// </summary>
        public new static GetMetadataResponse ReadResponse(Stream stream)
        {
            var response = ReadHeader(stream);
            if (response.ErrorCode == ErrorCode.Success)
            {
                response.SydavanObjMetadata = ReadSydavanObjMetadata(stream);
                if (response.SydavanObjMetadata.NumParents > 2)
                {
                    int additionalParentKeyCount = response.SydavanObjMetadata.NumParents - 2;
                    response.AdditionalParentKeys = ReadAdditionalParentKeys(stream, additionalParentKeyCount);
                }
            }

            return response;
        }

        /// <summary>
        /// Receives exactly one header block before any validation happens in CreateResponse.
        /// </summary>
        private static async Task<GetMetadataResponse> ReadHeaderAsync(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            return CreateResponse(replyHeaderBuffer);
        }

        private static GetMetadataResponse ReadHeader(Stream stream)
        {
            byte[] replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            return CreateResponse(replyHeaderBuffer);
        }

        /// <summary>
        /// Validates the header and maps its return code. Listed failure codes set the matching
        /// ErrorCode and leave DataLength, metadata and keys unset, so the callers read nothing
        /// further from the stream.
        /// </summary>
        private static GetMetadataResponse CreateResponse(byte[] replyHeaderBuffer)
        {
            var response = new GetMetadataResponse();

            var replyHdr = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHdr.Code != MessageHeaderCode.MessageHeader)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in read metadata response.", replyHeaderBuffer);

            if (replyHdr.MessageType != MessageType.AccessReply)
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in read metadata response.", replyHeaderBuffer);

            // NoMemory maps to LowMemory here, whereas InvokeResponse folds NoMemory into
            // OperationFailed.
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

                case ReturnCode.NoMemory:
                    response.ErrorCode = ErrorCode.LowMemory;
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

                // An unlisted negative code is an unexpected failure and throws. Zero and positive
                // codes are successes, and the reply's DataLength is recorded on the response.
                default:
                    if (replyHdr.ReturnCode < 0)
                    {
                        throw new NotImplementedException(string.Format("Unexpected error code {0} returned in server's read metadata response", replyHdr.ReturnCode));
                    }

                    response.ErrorCode = ErrorCode.Success;
                    response.DataLength = replyHdr.DataLength;

                    //if read was from the non primary remote store, indicate that the user should check with the primary as data may be stale
                    if (replyHdr.ReturnCode == 5)
                    {
                        response.ResultFlags |= ReadResultFlags.DataMayBeStale;
                    }

                    break;
            }

            // Set after the switch, so every reply that passes the header checks reports the
            // gateway version, whether it succeeded or failed.
            response.GatewayVersion = replyHdr.Param2;
            return response;
        }

        /// <summary>
        /// Reads exactly Size bytes, the full metadata block, before deserializing, so
        /// Deserialize's length check is met by construction.
        /// </summary>
        private static async Task<SydavanObjMetadata> ReadSydavanObjMetadataAsync(Stream stream)
        {
            byte[] readBuffer = new byte[SydavanObjMetadata.Size];
            await MessagingHelper.RecvAsync(stream, readBuffer, SydavanObjMetadata.Size).ConfigureAwait(false);

            return SydavanObjMetadata.Deserialize(readBuffer);
        }

        private static SydavanObjMetadata ReadSydavanObjMetadata(Stream stream)
        {
            byte[] readBuffer = new byte[SydavanObjMetadata.Size];
            MessagingHelper.Recv(stream, readBuffer, SydavanObjMetadata.Size);

            return SydavanObjMetadata.Deserialize(readBuffer);
        }

        /// <summary>
        /// The payload is the keys packed back to back: count times ObjectKey.Size bytes, all
        /// received before any key is built. For 3 extra keys this is three key sizes in one read.
        /// </summary>
        private static async Task<ObjectKey[]> ReadAdditionalParentKeysAsync(Stream stream, int additionalParentKeyCount)
        {
            const int keyLength = ObjectKey.Size;
            int payloadLength = keyLength * additionalParentKeyCount;
            byte[] readBuffer = new byte[payloadLength];
            await MessagingHelper.RecvAsync(stream, readBuffer, payloadLength).ConfigureAwait(false);

            return BufferToKeys(readBuffer, additionalParentKeyCount);
        }

        /// <summary>
        /// Blocking counterpart of ReadAdditionalParentKeysAsync, with the same payload length.
        /// </summary>
        private static ObjectKey[] ReadAdditionalParentKeys(Stream stream, int additionalParentKeyCount)
        {
            const int keyLength = ObjectKey.Size;
            int payloadLength = keyLength * additionalParentKeyCount;
            byte[] readBuffer = new byte[payloadLength];
            MessagingHelper.Recv(stream, readBuffer, payloadLength);

            return BufferToKeys(readBuffer, additionalParentKeyCount);
        }

        /// <summary>
        /// Walks the buffer in ObjectKey.Size steps and builds key i from offset i times the key
        /// size. With 3 keys the offsets are 0, one key size and two key sizes.
        /// </summary>
        private static ObjectKey[] BufferToKeys(byte[] readBuffer, int keyCount)
        {
            const int keyLength = ObjectKey.Size;
            var additionalParentKeys = new ObjectKey[keyCount];

            int count = 0;
            int offSet = 0;
            while (count < keyCount)
            {
                additionalParentKeys[count] = new ObjectKey(readBuffer, offSet, keyLength);
                count++;
                offSet += keyLength;
            }

            return additionalParentKeys;
        }
    }
}
