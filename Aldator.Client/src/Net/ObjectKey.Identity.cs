using System;
using System.Text;

namespace Aldator.Client.Net
{
    public unsafe partial struct ObjectKey
    {
        /// <summary>
        /// Keys are equal when AppId, Flags and all 32 key bytes match; TypeIndex and Reserved are
        /// ignored, as in IsNullKey.
        /// </summary>
        public bool Equals(ObjectKey other)
        {
            if (AppId != other.AppId || Flags != other.Flags)
            {
                return false;
            }

            fixed (ulong* a = ExtObjIdLongs)
            {
                ulong* b = other.ExtObjIdLongs;
                for (var i = 0; i < KeyLength / 8; i++)
                {
                    if (a[i] != b[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public override bool Equals(object obj) => obj is ObjectKey other && Equals(other);

        public static bool operator ==(ObjectKey lhs, ObjectKey rhs) => lhs.Equals(rhs);

        public static bool operator !=(ObjectKey lhs, ObjectKey rhs) => !lhs.Equals(rhs);

        /// <summary>
        /// True for the key of an invocation grid descriptor: the grid id with the
        /// BootstrappedDelegates key bytes.
        /// </summary>
        internal bool IsBootstrappedIgKey()
        {
            return (Flags & ObjectKeyFlags.UseExtendedId) != 0 &&
                ManagedKeyBytes.AsSpan().SequenceEqual(GridDeployment.IgWorkerType.BootstrappedDelegates);
        }

        /// <summary>
        /// The 24-character legacy session id of a session key: the first 15 object id bytes, five
        /// bits per character, lowest bits first.
        /// </summary>
        internal string ToLegacySessionId()
        {
            var builder = new StringBuilder(24);
            fixed (byte* sb = ObjIdBytes)
            {
                for (var group = 0; group < 15; group += 5)
                {
                    ulong bits = 0;
                    for (var i = 0; i < 5; i++)
                    {
                        bits |= (ulong)sb[group + i] << (8 * i);
                    }

                    for (var i = 0; i < 8; i++, bits >>= 5)
                    {
                        builder.Append(s_legacySessionIdEncoding[bits & 0x1F]);
                    }
                }
            }

            return builder.ToString();
        }
    }
}
