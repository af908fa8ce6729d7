namespace Aldator.Client
{
    using System;

    /// <summary>
    /// Version of an object in the grid, as returned by reads and updates; an optimistic update
    /// or remove succeeds only while the object still has this version.
    /// </summary>
    public struct VersionToken : IEquatable<VersionToken>
    {
        internal uint _version;

        internal VersionToken(uint version)
        {
            _version = version;
        }

        /// <summary>
        /// True when no version is held.
        /// </summary>
        public bool IsEmpty => _version == 0;

        public static implicit operator uint(VersionToken token)
        {
            return token._version;
        }

        public static bool operator ==(VersionToken lhs, VersionToken rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(VersionToken lhs, VersionToken rhs)
        {
            return !lhs.Equals(rhs);
        }

        public bool Equals(VersionToken other)
        {
            return _version == other._version;
        }

        public override bool Equals(object obj)
        {
            return obj is VersionToken other && Equals(other);
        }

        public override int GetHashCode()
        {
            return _version.GetHashCode();
        }

        public override string ToString()
        {
            return IsEmpty ? "Empty" : _version.ToString();
        }

        public static readonly VersionToken Empty = new VersionToken();
    }
}
