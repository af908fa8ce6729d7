/*
 * Identifies an event registration by pairing a connection with an application id; two keys are
 * equal only when the ids match and both hold the very same connection instance.
 */
using System;

namespace Aldator.Client
{
    internal struct EventRegistrationKey : IEquatable<EventRegistrationKey>
    {
        private uint _appId;
        private GridConnection _conn;

        public EventRegistrationKey(GridConnection conn, uint appId)
        {
            // A null connection is rejected here, before any hashing or comparison uses it.
            _conn = conn ?? throw new ArgumentNullException("conn");
            _appId = appId;
        }

        public bool Equals(EventRegistrationKey other)
        {
            return other._appId == _appId && ReferenceEquals(other._conn, _conn);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((17 * 23) + _appId.GetHashCode()) * 23 + _conn.GetHashCode();
            }
        }
    }
}
