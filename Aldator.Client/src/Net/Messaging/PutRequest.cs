/*
 * Serializes a put request into one buffer rented from the shared ArrayPool and writes it with a
 * single call. CreateRentedMessageBuffer first fills the message header through InitMessageHeader.
 * It then sizes the optional extended header and up to three data blocks through
 * InitializeExtendedHeader. It lays out the message header, extended header, object bytes and
 * blocks in that order, and checks that the total matches the computed length. The async and
 * blocking writers return the array to the pool in a finally block, and both return the lock token
 * recorded in the header.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Buffers;
using System.Threading;

namespace Aldator.Client.Net.Messaging
{
    internal static class PutRequest
    {
        // client to server

        private static ArrayPool<byte> s_buffMgr = ArrayPool<byte>.Shared;

        /// <summary>
        /// The rented array stays with this method until the write and flush finish. It is returned
        /// to the pool afterwards, including when the write throws or is cancelled.
        /// </summary>
        public static async Task<LockToken> WriteToStreamAsync(Stream stream, ObjectKey key, VersionToken version, LockToken lockToken, 
            MemoryStream objectData, byte[] encodedKeyString, IStreamable propertySpec, PutFlags flags, CreatePolicy policy, bool isLocalClient,
            uint chunkKeyCount = 0, uint effectiveChunkSize = 0, CancellationToken cancellationToken = default)
        {
            byte[] rentedSendBuffer = null;
            LockToken retToken;
            try
            {
                (rentedSendBuffer, int writeLen, retToken) = CreateRentedMessageBuffer(
                    key, version, lockToken, objectData, encodedKeyString, propertySpec, flags, 
                    policy, isLocalClient, chunkKeyCount, effectiveChunkSize);

                await stream.WriteAsync(rentedSendBuffer, 0, writeLen, cancellationToken);
                await stream.FlushAsync();
            }
            finally
            {
                if (rentedSendBuffer != null)
                {
                    s_buffMgr.Return(rentedSendBuffer);
                }
            }

            return retToken;
        }

        /// <summary>
        /// Blocking version of WriteToStreamAsync, with the same buffer handling and return value.
        /// </summary>
        public static LockToken WriteToStream(Stream stream, ObjectKey key, VersionToken version, LockToken lockToken, 
            MemoryStream objectData, byte[] encodedKeyString, IStreamable propertySpec, PutFlags flags, 
            CreatePolicy policy, bool isLocalClient, uint chunkKeyCount = 0, uint effectiveChunkSize = 0)
        {
            byte[] rentedSendBuffer = null;
            LockToken retToken;
            try
            {
                (rentedSendBuffer, int writeLen, retToken) = CreateRentedMessageBuffer(
                    key, version, lockToken, objectData, encodedKeyString, propertySpec, flags,
                    policy, isLocalClient, chunkKeyCount, effectiveChunkSize);

                stream.Write(rentedSendBuffer, 0, writeLen);
                stream.Flush();
            }
            finally
            {
                if (rentedSendBuffer != null)
                {
                    s_buffMgr.Return(rentedSendBuffer);
                }
            }

            return retToken;
        }

        /// <summary>
        /// The returned array may be longer than requested. writeLen is the number of meaningful
        /// bytes, so callers must write only writeLen bytes and give the array back to s_buffMgr.
        /// </summary>
        public static (byte[] buffer, int writeLen, LockToken retToken) CreateRentedMessageBuffer(ObjectKey key, VersionToken version, LockToken lockToken, 
            MemoryStream objectData, byte[] encodedKeyString, IStreamable propertySpec, PutFlags flags, CreatePolicy policy, 
            bool isLocalClient, uint chunkKeyCount, uint effectiveChunkSize)
        {
            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, ref key, policy, version, flags, lockToken, isLocalClient, chunkKeyCount, effectiveChunkSize);
            ExtendedDataHeader extHdr = new ExtendedDataHeader();
            (int extDataLength, bool useExtHeaders) = InitializeExtendedHeader(ref extHdr, flags, objectData, encodedKeyString, propertySpec, policy);

            // TotalLength covers everything after the message header: the object bytes, the
            // extended blocks and, when one is used, the extended header itself. DataLength is the
            // object bytes alone.
            hdr.TotalLength = (uint)extDataLength;
            hdr.DataLength = (uint)objectData.Length;
            // InitMessageHeader has already written Param1, so the 0x4000 bit is ORed into the
            // existing flags when an extended header follows.
            if (useExtHeaders)
            {
                hdr.Param1 |= 0x4000;
            }
            // For example, a 500-byte object with a 40-byte key string and no properties or extra
            // links gives writeLen = MessageHeader.Size + extended header size + 540.
            int writeLen = MessageHeader.Size + extDataLength;

            // serialize headers and data to stream
            int writePos = 0;
            byte[] rentedSendBuffer = s_buffMgr.Rent(writeLen);
            MessageHeader.Serialize(hdr, rentedSendBuffer);
            writePos += MessageHeader.Size;
            if (useExtHeaders)
            {
                int cbSerialized = ExtendedDataHeader.Serialize(extHdr, rentedSendBuffer, writePos);
                writePos += cbSerialized;
            }
            // This MemoryStream wraps the rented array without growing it, so the object and block
            // bytes are written in place right after the serialized headers.
            MemoryStream memWriteStream = new MemoryStream(rentedSendBuffer);
            memWriteStream.Position = writePos;
            // MemoryStream.WriteTo copies the whole content whatever its Position is, which
            // matches DataLength being set to objectData.Length.
            objectData.WriteTo(memWriteStream);
            writePos += (int)objectData.Length;

            // data block 0
            switch (extHdr.BlockType0)
            {
                // Blocks are written in the slot order InitializeExtendedHeader assigned. writePos
                // grows by the length recorded in the extended header for each block, and each
                // goto ends at the Null case's break.
                case BlockType.Properties:
                    propertySpec.WriteTo(memWriteStream);
                    writePos += (int)extHdr.BufLen0;
                    goto case BlockType.Null;

                case BlockType.KeyString:
                    // BufLen0 here is the key string's full length, as set by
                    // InitializeExtendedHeader.
                    memWriteStream.Write(encodedKeyString, 0, (int)extHdr.BufLen0);
                    writePos += (int)extHdr.BufLen0;
                    goto case BlockType.Null;

                case BlockType.Dependencies:
                    WriteAdditionalDependencies(memWriteStream, policy);
                    writePos += (int)extHdr.BufLen0;
                    goto case BlockType.Null;

                case BlockType.Null:
                    break;

                default:
                    throw new NotImplementedException("Unexpected block type encountered when writing extended data to stream (0).");
            }

            // data block 1
            switch (extHdr.BlockType1)
            {
                // Slot 1 can hold only the key string or the extra dependencies. Properties, when
                // present, always take slot 0.
                case BlockType.KeyString:
                    memWriteStream.Write(encodedKeyString, 0, (int)extHdr.BufLen1);
                    writePos += (int)extHdr.BufLen1;
                    goto case BlockType.Null;

                case BlockType.Dependencies:
                    WriteAdditionalDependencies(memWriteStream, policy);
                    writePos += (int)extHdr.BufLen1;
                    goto case BlockType.Null;

                case BlockType.Null:
                    break;

                default:
                    throw new NotImplementedException("Unexpected block type encountered when writing extended data to stream (1).");
            }

            // data block 2
            switch (extHdr.BlockType2)
            {
                // Slot 2 is filled only when properties, a key string and extra dependencies are
                // all present.
                case BlockType.Dependencies:
                    WriteAdditionalDependencies(memWriteStream, policy);
                    writePos += (int)extHdr.BufLen2;
                    break;

                case BlockType.Null:
                    break;

                default:
                    throw new NotImplementedException("Unexpected block type encountered when writing extended data to stream (2).");
            }

            // validate the stream length
            if(writePos != writeLen)
            {
                // A mismatch between the lengths summed in InitializeExtendedHeader and the bytes
                // laid out here throws before anything reaches the stream.
                throw new IOException("Outgoing stream is not the expected length.");
            }
   
            // LockTicket was set by InitMessageHeader, either from the caller's token or from a
            // new LockOnCreate ticket. A ticket of 0 maps to LockToken.Empty.
            LockToken retToken = hdr.LockTicket == 0 ? LockToken.Empty : new LockToken(hdr.LockTicket);
            return (rentedSendBuffer, writeLen, retToken);
        }

        // Initializes the message header and returns whether chunk keys are used
        public static bool InitMessageHeader(ref MessageHeader hdr, ref ObjectKey key, CreatePolicy policy, VersionToken version, PutFlags flags, LockToken lockToken,
            bool isLocalClient, uint chunkKeyCount = 0, uint effectiveChunkSize = 0)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;

            if (isLocalClient)
            {
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }
 
            hdr.MessageType = MessageType.Put;
            hdr.Key = key;
            hdr.Cookie = 0;

            // The caller's lock token is sent after ClearNewLockTicketBit, cast to 32 bits.
            if(!lockToken.IsEmpty)
            {
                hdr.LockTicket = (uint)lockToken.ClearNewLockTicketBit();
            }

            // Both values default to 0 for a put that passes no chunk arguments.
            hdr.Param3 = chunkKeyCount;
            hdr.Reserved0 = effectiveChunkSize;

            // The existence flags map to Param1 bits through three exclusive branches.
            // ObjMustExist gives an update-only put and takes priority if both existence flags are
            // set. With neither flag, the put creates or updates (UpdateIfExists), and this is the
            // only case that returns true. ObjMustNotExist together with LockOnCreate creates the
            // object and locks it.
            bool hasChunkKeys = false;
            Param1PutFlags param1Flags = Param1PutFlags.None;
            if ((flags & PutFlags.ObjMustExist) != 0)
            {
                param1Flags |= Param1PutFlags.UpdateOnly;
                // UnlockOnUpdate is honoured only together with UpdateLockedObj.
                // UpdateIfSameVersion is honoured only when UpdateLockedObj is absent.
                if ((flags & PutFlags.UpdateLockedObj) != 0)
                {
                    param1Flags |= Param1PutFlags.UpdateLockedObject;
                    if ((flags & PutFlags.UnlockOnUpdate) != 0)
                    {
                        param1Flags |= Param1PutFlags.UnlockOnUpdate;
                    }
                }
                else if ((flags & PutFlags.UpdateIfSameVersion) != 0)
                {
                    param1Flags |= Param1PutFlags.UpdateIfSameVersion;
                }

            }
            else if ((flags & PutFlags.ObjMustNotExist) == 0)
            {
                param1Flags |= Param1PutFlags.UpdateIfExists;
                hasChunkKeys = true;
                if ((flags & PutFlags.UpdateIfSameVersion) != 0)
                {
                    param1Flags |= Param1PutFlags.UpdateIfSameVersion;
                }
            }
            else if ((flags & PutFlags.LockOnCreate) != 0)
            {
                param1Flags |= Param1PutFlags.LockOnCreate;
                // This generated ticket replaces any ticket copied from lockToken above.
                hdr.LockTicket = (uint)LockToken.CreateNew();
            }

            if ((flags & PutFlags.UseNoReplicas) != 0)
            {
                param1Flags |= Param1PutFlags.UseNoReplicas;
            }

            if ((flags & PutFlags.AllocateOnHeap) != 0)
            {
                param1Flags |= Param1PutFlags.AllocOnHeap;
            }

            // A new cache name is converted to an app id in Param6 and flagged with UseNewAppId.
            if (policy?.NewCacheName != null)
            {
                param1Flags |= Param1PutFlags.UseNewAppId;
                hdr.Param6 = RegionMapper.AppNameToAppId(policy.NewCacheName);
            }

            // Every non-null policy sets UseObjectParameters and fills in the timeout, eviction,
            // geo and backing-store settings. A null policy leaves all of these bits and fields
            // unset.
            if (policy != null)
            {
                param1Flags |= Param1PutFlags.UseObjectParameters;

             
                switch (policy.TimeoutType)
                {
                    // Sliding adds no bit, and an unrecognized timeout type throws.
                    case TimeoutType.Absolute:
                        param1Flags |= Param1PutFlags.AbsoluteTimeout;
                        if ((flags & PutFlags.UpdateTimeout) != 0)
                        {
                            param1Flags |= Param1PutFlags.UpdateAbsoluteTimeout;
                        }
                        break;
                    case TimeoutType.ResetOnUpdate:
                        param1Flags |= Param1PutFlags.AbsoluteOnRead;
                        break;
                    case TimeoutType.Sliding:
                        break;
                    default:
                        throw new NotImplementedException("unexpected timeout type");
                }

                if (policy.PreemptionPriority == PreemptionPriority.Normal)
                {
                    param1Flags |= Param1PutFlags.AllowLRU;
                }

                // A nonzero chunk size turns on AllowGeosReplication whatever the push policy is.
                if (policy.GeoServerPushPolicy == GeoServerPushPolicy.AllowReplication || effectiveChunkSize > 0)
                {
                    param1Flags |= Param1PutFlags.AllowGeosReplication;
                }

                if (policy.GeoServerPullPolicy == GeoServerPullPolicy.AllowRemoteAccess)
                {
                    param1Flags |= Param1PutFlags.AllowRemoteAccess;
                }

                switch (policy.BackingStoreMode)
                {
                    case BackingStoreMode.RefreshAhead:
                        param1Flags |= Param1PutFlags.RefreshAhead;
                        // Param2 receives the event interval in whole seconds, but a non-empty
                        // version token overwrites Param2 at the end of this method.
                        hdr.Param2 = (uint)policy.BackingStoreEventInterval.TotalSeconds;
                        break;
                    case BackingStoreMode.WriteBehind:
                        param1Flags |= Param1PutFlags.WriteBehind;
                        hdr.Param2 = (uint)policy.BackingStoreEventInterval.TotalSeconds;
                        break;
                    case BackingStoreMode.None:
                        break;
                    default:
                        throw new NotImplementedException("unexpected backing store mode");
                }

                // Notify also sets AllowGeosReplication. An unrecognized coherency policy adds no
                // bits instead of throwing, because this switch has no default case.
                switch (policy.GeoServerCoherencyPolicy)
                {
                    case GeoServerCoherencyPolicy.Poll:
                        param1Flags |= Param1PutFlags.PollForCoherency;
                        break;
                    case GeoServerCoherencyPolicy.Notify:
                        param1Flags |= Param1PutFlags.NotifyForCoherency;
                        param1Flags |= Param1PutFlags.AllowGeosReplication;
                        break;
                    case GeoServerCoherencyPolicy.NoAutoRefresh:
                        break;
                }

                hdr.Param4 = (uint)policy.GeoServerCoherencyInterval.TotalSeconds;

                // TimeoutEncoding converts the policy timeout, and the result is stored in the
                // header's ReturnCode field.
                hdr.ReturnCode = TimeoutEncoding.ToScaleoutTimeout(policy.Timeout);

                // object links
                var deps = policy.Dependencies;
                // The first two dependencies go in Key1 and Key2. Any beyond two travel in an
                // extended Dependencies block written by WriteAdditionalDependencies.
                if (deps != null && deps.Count > 0)
                {
                    hdr.Key1 = deps[0].ObjectKey;
                }
                if (deps != null && deps.Count > 1)
                {
                    hdr.Key2 = deps[1].ObjectKey;
                }
            }

            // Param1 is assigned once here from the accumulated flags. CreateRentedMessageBuffer
            // ORs the extended-header bit into it afterwards.
            hdr.Param1 = (uint)param1Flags;
            if (!version.IsEmpty)
            {
                hdr.Param2 = (uint)version;
            }

            return hasChunkKeys;
        }

        /// <summary>
        /// Sums the bytes that follow the message header and assigns blocks to slots 0 to 2 in a
        /// fixed order: properties, then key string, then extra dependencies, each taking the
        /// lowest free slot. For example, a key string with four dependencies and no properties
        /// puts the key in slot 0 and 2 × ObjectKey.Size dependency bytes in slot 1.
        /// </summary>
        private static (int extDataLength, bool useExtHeaders) InitializeExtendedHeader(ref ExtendedDataHeader extHeader, PutFlags flags, Stream objectData, 
            byte[] encodedKeyString, IStreamable propertySpec, CreatePolicy createPolicy)
        {
            int extDataLength = (int)objectData.Length;
            bool useExtHeaders = false;

            extHeader.Code = MessageHeaderCode.ExtendedHeader;

            // If the object must already exist then no need for a key string
            bool hasKeyString = encodedKeyString != null && (flags & PutFlags.ObjMustExist) == 0;
            // A property spec of length 0 counts as absent. A dependency block is added only when
            // there are more than two links.
            bool hasProperties = propertySpec != null && propertySpec.Length > 0;
            bool hasAdditionalLinks = createPolicy != null && createPolicy.Dependencies != null && createPolicy.Dependencies.Count > 2;

            // create headers when needed.
            if (hasProperties)
            {
                extHeader.NumBlocks++;
                extDataLength += propertySpec.Length;
                useExtHeaders = true;

                // set block type 0
                extHeader.BlockType0 = BlockType.Properties;
                extHeader.BufLen0 = (uint)propertySpec.Length;
            }

            if (hasKeyString)
            {
                extHeader.NumBlocks++;
                extDataLength += encodedKeyString.Length;
                useExtHeaders = true;

                if (hasProperties)
                {
                    // the first block is for properties so this will be block #2
                    extHeader.BlockType1 = BlockType.KeyString;
                    extHeader.BufLen1 = (uint)encodedKeyString.Length;
                }
                else
                {
                    // the first block is for the key string
                    extHeader.BlockType0 = BlockType.KeyString;
                    extHeader.BufLen0 = (uint)encodedKeyString.Length;
                }
            }

            if (hasAdditionalLinks)
            {
                extHeader.NumBlocks++;
                int additionalLinksLength = (createPolicy.Dependencies.Count - 2) * ObjectKey.Size;
                extDataLength += additionalLinksLength;
                useExtHeaders = true;

                if (hasKeyString && hasProperties)
                {
                    // key and properties are blocks #1 and #2 so DDs block is #3
                    extHeader.BlockType2 = BlockType.Dependencies;
                    extHeader.BufLen2 = (uint)additionalLinksLength;
                }
                else if (hasKeyString || hasProperties)
                {
                    // either key or properties is block #1
                    extHeader.BlockType1 = BlockType.Dependencies;
                    extHeader.BufLen1 = (uint)additionalLinksLength;
                }
                else
                {
                    // DDs are block #1
                    extHeader.BlockType0 = BlockType.Dependencies;
                    extHeader.BufLen0 = (uint)additionalLinksLength;
                }
            }

            // The extended header's own size is counted only when at least one block exists.
            if (useExtHeaders)
            {
                extDataLength += extHeader.Size;
            }

            return (extDataLength, useExtHeaders);
        }

        /// <summary>
        /// Writes ObjectKey.Size bytes per dependency from index 2 onward, in list order, matching
        /// the length computed in InitializeExtendedHeader.
        /// </summary>
        private static void WriteAdditionalDependencies(Stream stream, CreatePolicy createPolicy)
        {
            // serialize DDs beyond first 2
            for (int i = 2, count = createPolicy.Dependencies.Count; i < count; i++)
            {
                DependencySpec spec = createPolicy.Dependencies[i];
                stream.Write(spec.ObjectKey.ToByteArray(), 0, ObjectKey.Size);
            }
        }
    }
}
