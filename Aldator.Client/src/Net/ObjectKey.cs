/*
 * Defines a 40-byte key: a 4-byte AppId, a flags byte, a type index, a two-byte reserved code and
 * 32 key bytes, with overlapping fixed buffers giving byte, int and long views of the same memory
 * so the whole key copies as raw bytes. Constructors fill it from an app id plus 32 bytes or from
 * a serialized buffer. Static factories and To methods derive related keys by rewriting the top
 * four AppId bits or the flags over the same key bytes. The UseExtendedId flag decides whether the
 * second 16-byte half takes part in hashing and export.
 */
using System;
using System.Text;
using session_t = System.UInt64;
using spacekey_t = System.UInt32;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Aldator.Client.Net
{
    /// <summary>
    /// An ObjectKey uniquely identifies an object in a BlobManager space. <see cref="ObjectKey"/> is
    /// a public structure.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe partial struct ObjectKey : IEquatable<ObjectKey>
    {
        /// <summary>
        /// Written into Reserved by the constructors that take an app id and key bytes; the buffer
        /// and length constructors leave Reserved as copied or zero.
        /// </summary>
        private const ushort ObjectKeyCode = 42401;
        /// <summary>
        /// Eight header bytes (AppId, Flags, TypeIndex, Reserved) plus the 32 key bytes.
        /// </summary>
        internal const int Size = 40;
        internal const int KeyLength = 32;

        // This first group of fields define the length of and provide direct access to the length-prefixed object key.
        // These allow the ObjectKey structure to be serialized via simple memberwise copying. See KeyLength above for the
        // constant that defines the length of the object key (excluding to prefix length).
        [FieldOffset(0)]
        internal fixed byte Bytes[Size];
        /// <summary>
        /// Overlaps the first four bytes of Bytes; its top four bits mark the key kind, which
        /// IsManagementKey tests and the To conversions rewrite while keeping the low 28 bits.
        /// </summary>
        [FieldOffset(0), EditorBrowsable(EditorBrowsableState.Never)]
        public readonly uint AppId;
        [FieldOffset(4)]
        internal readonly ObjectKeyFlags Flags;
        [FieldOffset(5)]
        internal readonly byte TypeIndex;
        [FieldOffset(6)]
        internal readonly ushort Reserved;

        // This second group of fields provides access to variants of the object key used in particular scenarios.
        [FieldOffset(8)]
        internal fixed byte KeyBytes[KeyLength];
        /// <summary>
        /// Struct bytes 8 to 23 hold the extended id and 24 to 39 the object id, so KeyBytes lists
        /// the extended half first; the int and long buffers are the same bytes read four or eight
        /// at a time.
        /// </summary>
        [FieldOffset(8)]
        internal fixed byte ExtObjIdBytes[16];
        [FieldOffset(24)]
        internal fixed byte ObjIdBytes[16];
        [FieldOffset(8)]
        internal fixed uint ExtObjIdInts[4];
        [FieldOffset(24)]
        internal fixed uint ObjIdInts[4];
        [FieldOffset(8)]
        internal fixed ulong ExtObjIdLongs[2];
        [FieldOffset(24)]
        internal fixed ulong ObjIdLongs[2];

        /// <summary>
        /// Default struct with every byte zero, so IsNullKey is true for it.
        /// </summary>
        private static readonly ObjectKey _nullKey = new ObjectKey();
        internal static ObjectKey NullKey => _nullKey;

        /// <summary>
        /// All key bytes zero but with the UseExtendedId flag and a nonzero AppId, so it is not a
        /// null key.
        /// </summary>
        internal static readonly ObjectKey _inlineInvokeKey =
                new ObjectKey(0x40000002u, new byte[KeyLength]);
        internal static ObjectKey InlineInvokeKey => _inlineInvokeKey;

        /// <summary>
        /// Tests whether this object key contains a string key (and hence is a derived string key of a type created
        /// by a factory from a string key).
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool HasKeyString => (Flags & ObjectKeyFlags.HasKeyString) != 0;

        /// <summary>
        /// Tests whether this object key is for a session.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsSessionKey => (Flags & ObjectKeyFlags.Session) != 0;

        /// <summary>
        /// This ObjectKey refers to a management object needed by the infrastructure.
        /// </summary>
        internal bool IsManagementKey => (AppId & 0xF0000000) == 0x70000000;

        internal bool IsTypedKey => (Flags & ObjectKeyFlags.TypedKey) != 0;

        internal unsafe byte[] ManagedKeyBytes
        {
            get
            {
                // Without UseExtendedId only the 16 object id bytes are returned; with it the
                // extended id follows, so a key from the public constructor gives back its 32-byte
                // input in the original order.
                var size = (Flags & ObjectKeyFlags.UseExtendedId) != 0 ? KeyLength : 16;
                var array = new byte[size];
                fixed (byte* sb = ObjIdBytes, db = array)
                {
                    for (var i = 0; i < 16; i++)
                    {
                        db[i] = sb[i];
                    }
                }

                if ((Flags & ObjectKeyFlags.UseExtendedId) != 0)
                {
                    fixed (byte* sb = ExtObjIdBytes, db = array)
                    {
                        var j = 16;
                        for (var i = 0; i < 16; i++, ++j)
                        {
                            db[j] = sb[i];
                        }
                    }
                }

                return array;
            }
        }

        /// <summary>
        /// Constructs an ObjectKey with a specified app id, random bytes, and flags.
        /// </summary>        
        internal unsafe ObjectKey(uint appId, byte[] keyBytes, ObjectKeyFlags flags, byte typeIndex)
        {
            // Input bytes 0 to 15 go to ObjIdBytes (struct bytes 24 to 39) and 16 to 31 to
            // ExtObjIdBytes (8 to 23), so KeyBytes reads the input halves swapped; without
            // UseExtendedId in flags the hash codes and ManagedKeyBytes ignore the second half.
            if (keyBytes == null)
            {
                throw new ArgumentNullException(nameof(keyBytes));
            }

            if (keyBytes.Length != KeyLength)
            {
                throw new ArgumentOutOfRangeException(nameof(keyBytes), keyBytes.Length,
                    $"Key length must be {KeyLength} bytes.");
            }

            this.AppId = appId;
            this.Flags = flags;
            this.TypeIndex = typeIndex;
            this.Reserved = ObjectKeyCode;
            fixed (byte* sb = keyBytes, db = ObjIdBytes)
            {
                for (var i = 0; i < 16; i++)
                {
                    db[i] = sb[i];
                }
            }

            fixed (byte* sb = keyBytes, db = ExtObjIdBytes)
            {
                int j = 0;
                for (int i = 16; j < 16; j++, ++i)
                {
                    db[j] = sb[i];
                }
            }
        }

        /// <summary>
        /// Constructs an ObjectKey with a specified app id and random bytes.
        /// The lower 16 bytes of keyBytes are used as the ObjId. The next 16 bytes of keyBytes are used as the ExtObjId.
        /// </summary>        
        public ObjectKey(uint appId, byte[] keyBytes)
            : this(appId, keyBytes, ObjectKeyFlags.UseExtendedId, 0)
        {
        }

        /// <summary>
        /// Copies count raw bytes from bytes[startIndex] into the start of the layout, the inverse
        /// of ToByteArray when count is 40; the header fields are zeroed first because the copy
        /// overlaps them, so count 8 fills only AppId, Flags, TypeIndex and Reserved from the
        /// buffer.
        /// </summary>
        internal unsafe ObjectKey(byte[] bytes, int startIndex, int count = Size)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            if (bytes.Length - startIndex < count)
            {
                throw new ArgumentException("count too large for provided buffer/startIndex");
            }

            if (count > Size)
            {
                throw new ArgumentException($"Array exceeds {Size} bytes.", nameof(bytes));
            }

            AppId = 0;
            Flags = ObjectKeyFlags.None;
            TypeIndex = 0;
            Reserved = 0;
            fixed (byte* sb = bytes, db = Bytes)
            {
                for (int i = 0; i < count; ++i)
                {
                    db[i] = sb[startIndex + i];
                }
            }
        }

        /// <summary>
        /// Puts dataLength in the AppId slot with zero Flags, TypeIndex and Reserved; IsNullKey is
        /// false for any nonzero value.
        /// </summary>
        internal ObjectKey(uint dataLength)
        {
            AppId = dataLength;
            this.Flags = ObjectKeyFlags.None;
            this.TypeIndex = 0;
            this.Reserved = 0;
        }

        /// <summary>
        /// Copies 32 bytes verbatim into KeyBytes with no half swap, so derived keys keep the
        /// object id and extended id where the source had them; keyBytes must point at 32 readable
        /// bytes.
        /// </summary>
        private unsafe ObjectKey(uint appId, byte* keyBytes,
            ObjectKeyFlags flags = ObjectKeyFlags.UseExtendedId, byte typeIndex = 0)
        {
            this.AppId = appId;
            this.Flags = flags;
            this.TypeIndex = typeIndex;
            this.Reserved = ObjectKeyCode;
            fixed (byte* db = KeyBytes)
            {
                for (var i = 0; i < KeyLength; i++)
                {
                    db[i] = keyBytes[i];
                }
            }
        }

        /// <summary>
        /// The object id becomes the four app id bytes, in machine byte order, repeated four times,
        /// and the extended id stays zero.
        /// </summary>
        internal static ObjectKey ObjectKeyForAppNameRegistration(uint appId)
        {
            var flags = ObjectKeyFlags.UseExtendedId;
            var keyBytes = new byte[KeyLength];
            var appIdBytes = BitConverter.GetBytes(appId);
            Array.Copy(appIdBytes, 0, keyBytes, 0, 4);
            Array.Copy(appIdBytes, 0, keyBytes, 4, 4);
            Array.Copy(appIdBytes, 0, keyBytes, 8, 4);
            Array.Copy(appIdBytes, 0, keyBytes, 12, 4);
            return new ObjectKey(SystemAppIds.AppNames,
                    keyBytes, flags, 0);
        }

        /// <summary>
        /// Same layout as ObjectKeyForAppNameRegistration, so the two keys for one app differ only
        /// in AppId.
        /// </summary>
        internal static ObjectKey ObjectKeyForAppInfoRegistration(uint appId)
        {
            var flags = ObjectKeyFlags.UseExtendedId;
            var keyBytes = new byte[KeyLength];
            var appIdBytes = BitConverter.GetBytes(appId);
            Array.Copy(appIdBytes, 0, keyBytes, 0, 4);
            Array.Copy(appIdBytes, 0, keyBytes, 4, 4);
            Array.Copy(appIdBytes, 0, keyBytes, 8, 4);
            Array.Copy(appIdBytes, 0, keyBytes, 12, 4);
            return new ObjectKey(0x30000004u,
                    keyBytes, flags, 0);
        }

        internal static ObjectKey ObjectKeyForPartitionAccess(uint appId, uint partitionNumber)
        {
            if (partitionNumber >= RegionMapper.RegionCount)
            {
                throw new ArgumentOutOfRangeException(nameof(partitionNumber), partitionNumber,
                    $"Partition number cannot exceed {1023};");
            }

            // The partition number fills the first four object id bytes and UseExtendedId is
            // unset, so hashing sees only that half; partition 5 gives object id bytes 05 00 00 00
            // then zeros on a little-endian machine.
            var flags = ObjectKeyFlags.SelectPartition;
            var keyBytes = new byte[KeyLength];
            var partitionNumberBytes = BitConverter.GetBytes(partitionNumber);
            Array.Copy(partitionNumberBytes, 0, keyBytes, 0, 4);
            return new ObjectKey(appId, keyBytes, flags, 0);
        }

        internal unsafe ObjectKey ToObjectKeyForStringKey()
        {
            var newKey = this;
            // Keeps the low 28 bits of AppId and sets the top nibble to 5, e.g. 0x70000123 becomes
            // 0x50000123, adding HasKeyString and copying the key bytes unchanged.
            var appSpace = this.AppId & 0x0FFFFFFFu;
            var newAppId = appSpace | 0x50000000u;
            fixed (byte* db = KeyBytes)
            {
                newKey = new ObjectKey(newAppId, db, this.Flags | ObjectKeyFlags.HasKeyString, this.TypeIndex);
            }

            return newKey;
        }

        /// <summary>
        /// Returns an ObjectKey with a management key bit and an application space.
        /// Used by infrastructure to create unique management keys.
        /// </summary>
        internal unsafe ObjectKey ToManagementKey()
        {
            var newKey = this;
            // Top nibble 7, e.g. 0x50000123 becomes 0x70000123, which makes IsManagementKey true.
            var appSpace = this.AppId & 0x0FFFFFFFu;
            var newAppId = appSpace | 0x70000000u;
            fixed (byte* db = KeyBytes)
            {
                newKey = new ObjectKey(newAppId, db, this.Flags, this.TypeIndex);
            }

            return newKey;
        }

        /// <summary>
        /// Reads a 64-bit value from bytes 24 to 31 and two 32-bit values from bytes 32 to 35 and
        /// 36 to 39; the long covers ints 0 and 1, so the three parts do not overlap.
        /// </summary>
        internal unsafe (session_t, spacekey_t, spacekey_t) ToSimulationEventArgs()
        {
            session_t session;
            spacekey_t primarySpace, backupSpace;
            fixed (session_t* db = ObjIdLongs)
            {
                session = db[0];
            }

            fixed (spacekey_t* db = ObjIdInts)
            {
                primarySpace = db[2];
                backupSpace = db[3];
            }

            return (session, primarySpace, backupSpace);
        }

        internal static unsafe ObjectKey FromFastReadKey(ObjectKey fastReadKey, uint appId)
        {
            // KeyBytes of the parameter converts to a pointer and binds to the pointer
            // constructor, so key bytes, flags and type index are copied unchanged and only AppId
            // is replaced.
            return new ObjectKey(appId, fastReadKey.KeyBytes, fastReadKey.Flags, fastReadKey.TypeIndex);
        }

        internal unsafe ObjectKey ClearAppSpaceKey()
        {
            var newKey = this;
            // Clears the top four AppId bits, e.g. 0x70000123 becomes 0x00000123.
            var appSpace = this.AppId & 0x0FFFFFFFu;
            fixed (byte* db = KeyBytes)
            {
                newKey = new ObjectKey(appSpace, db, this.Flags, this.TypeIndex);
            }

            return newKey;
        }

        public unsafe byte[] ToByteArray()
        {
            var bytes = new byte[Size];
            fixed (byte* sb = Bytes, db = bytes)
            {
                for (var i = 0; i < Size; i++)
                {
                    db[i] = sb[i];
                }
            }

            return bytes;
        }

        public override unsafe int GetHashCode()
        {
            const uint c1 = 0xcc9e2d51;
            const uint c2 = 0x1b873593;
            const uint c3 = 0xe6546b64;
            // The final length mix counts the bytes fed in: 20 for the 16 object id bytes plus 4
            // AppId bytes, raised to 36 when the 16 extended id bytes are mixed too.
            var size = 20U;
            var hash = 0x9ACFF253; // seed to distribute results
            uint k;
            // Each 32-bit word is multiplied, rotated left 15 and multiplied again, then xored
            // into the hash, which is rotated left 13, multiplied by 5 and offset by c3.
            fixed (uint* sb = ObjIdInts)
            {
                for (var i = 0; i < 4; ++i)
                {
                    k = sb[i];
                    k *= c1;
                    k = (k << 15) | (k >> 17);
                    k *= c2;
                    hash ^= k;
                    hash = (hash << 13) | (hash >> 19);
                    hash = (hash * 5) + c3;
                }
            }

            if ((this.Flags & ObjectKeyFlags.UseExtendedId) != 0)
            {
                size = 36;
                fixed (uint* sb = ExtObjIdInts)
                {
                    for (var i = 0; i < 4; ++i)
                    {
                        k = sb[i];
                        k *= c1;
                        k = (k << 15) | (k >> 17);
                        k *= c2;
                        hash ^= k;
                        hash = (hash << 13) | (hash >> 19);
                        hash = (hash * 5) + c3;
                    }
                }
            }

            // AppId is mixed last like one more word; TypeIndex, Reserved and flags other than
            // UseExtendedId never enter the hash.
            k = this.AppId;
            k *= c1;
            k = (k << 15) | (k >> 17);
            k *= c2;
            hash ^= k;
            hash = (hash << 13) | (hash >> 19);
            hash = (hash * 5) + c3;
            hash ^= size;
            hash ^= hash >> 16;
            hash *= 0x85ebca6b;
            hash ^= hash >> 13;
            hash *= 0xc2b2ae35;
            hash ^= hash >> 16;
            return (int)hash;
        }

        internal unsafe int GetAltHashCode()
        {
            // Each byte is xored in then the hash multiplied by 16777619, over the object id and,
            // with UseExtendedId, the extended id; AppId is added at the end.
            var hash = unchecked((int)2166136261);
            fixed (byte* sb = ObjIdBytes)
            {
                for (var i = 0; i < 16; ++i)
                {
                    hash = (hash ^ sb[i]) * 16777619;
                }
            }

            if ((this.Flags & ObjectKeyFlags.UseExtendedId) != 0)
            {
                fixed (byte* sb = ExtObjIdBytes)
                {
                    for (var i = 0; i < 16; ++i)
                    {
                        hash = (hash ^ sb[i]) * 16777619;
                    }
                }
            }

            hash = unchecked((int)((hash ^ 16777619) + this.AppId));
            return hash;
        }

        public unsafe bool IsNullKey
        {
            get
            {
                // AppId, the Flags byte and all 32 key bytes must be zero; TypeIndex and Reserved
                // are not checked, so a key differing only in them still counts as null.
                if (AppId != 0 || Flags != 0)
                {
                    return false;
                }

                fixed (ulong* sb = ObjIdLongs, eb = ExtObjIdLongs)
                {
                    if (sb[0] != 0 || sb[1] !=0 || eb[0] != 0 || eb[1] != 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public override unsafe string ToString()
        {
            var builder = new StringBuilder(200);
            builder.Append("Bytes: ");
            // Prints the 32 key bytes as 64 hex digits in memory order, so the extended id half
            // comes before the object id half.
            fixed (byte* sb = KeyBytes)
            {
                for (var i = 0; i < KeyLength; i++)
                    builder.AppendFormat("{0:x2}", sb[i]);
            }

            builder.Append(" AppId: ");
            builder.Append(this.AppId);
            builder.Append(" Flags: ");
            builder.Append(this.Flags.ToString());
            return builder.ToString();
        }

        /// <summary>
        ///     A character encoding used for legacy session IDs.
        /// </summary>
        static readonly char[] s_legacySessionIdEncoding
                = new char[]
                {
                    'a','b','c','d','e','f','g','h',
                    'i','j','k','l','m','n','o','p',
                    'q','r','s','t','u','v','w','x',
                    'y','z','0','1','2','3','4','5'
                };
    }
}
