namespace Aldator.Client
{
    using System;
    using Aldator.Client.Net.Messaging;

    /// <summary>
    /// Provides identifying information about a lock.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Types <see cref="LockInfo"/> and <see cref="ReadResult"/> both provide a property named <c>LockToken</c>,
    /// which is of type <see cref="LockToken"/>. That value can be passed to a number of 
    /// conditional cache methods that take a lock token as an argument. Any cache operation
    /// that checks a lock token uses the lock ticket to verify that the lock has not expired,
    /// and has not been released or updated by another concurrent process.
    /// </para>
    /// <para>
    /// Lock tokens can also be converted to unsigned integer (<see cref="uint"/>) values.
    /// </para>
    /// <para>
    /// An empty lock token is one that is created by the default constructor
    /// and it has the value <code>0</code>. It may have been returned with an instance
    /// of <see cref="LockInfo"/> or <see cref="ReadResult"/> indicating that there is
    /// no lock associated with the operation. It has the value <code>LockToken.Empty</code>,
    /// and the property <see cref="IsEmpty"/> will return <c>true</c>.
    /// </para>
    /// </remarks>
    public struct LockToken : IEquatable<LockToken>
    {
        const uint RequestIdMask = 0x00FF0000;
        const uint ClientIdMask = 0x0000FFFF;
        const uint CompareMask = 0xBFFFFFFFu;

        internal uint _lockTicket;

        internal LockToken(uint ticket)
        {
            _lockTicket = ticket;
        }

        internal LockToken(int ticket)
        {
            _lockTicket = (uint)ticket;
        }

        /// <summary>
        /// Gets a value indicating whether this lock token is an empty token, or is otherwise not a valid token.
        /// </summary>
        public bool IsEmpty => _lockTicket == 0;

        internal uint Ticket 
        { 
            get
            {
                if(_lockTicket == 0)
                {
                    throw new InvalidOperationException("Lock token is empty.");
                }
                return _lockTicket;
            }
        }

        /// <summary>
        /// Converts the <see cref="LockToken"/> to an unsigned integer (<see cref="uint"/>) value.
        /// </summary>
        /// <param name="token">A <see cref="LockToken"/> object.</param>
        public static implicit operator uint(LockToken token)
        {
            return token.Ticket;
        }

        /// <summary>
        /// Tests two tokens for equality.
        /// </summary>
        /// <param name="lhs">The left hand side of the operator.</param>
        /// <param name="rhs">The right hand side of the operator.</param>
        public static bool operator ==(LockToken lhs, LockToken rhs) 
        {
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// Tests two tokens for inequality.
        /// </summary>
        /// <param name="lhs">The left hand side of the operator.</param>
        /// <param name="rhs">The right hand side of the operator.</param>
        public static bool operator !=(LockToken lhs, LockToken rhs)
        {
            return !lhs.Equals(rhs);
        }

        /// <summary>
        /// Tests a <see cref="LockToken"/> for equality against another <see cref="LockToken"/>.
        /// </summary>
        /// <param name="other">The other <see cref="LockToken"/>.</param>
        /// <returns><c>True</c> if the two tokens are equal; <c>False</c> otherwise.</returns>
        /// <remarks>
        /// A lock token contains a "new lock" flag in bit 30 of the lock ticket.
        /// Testing for equality ignores that bit.
        /// </remarks>
        public bool Equals(LockToken other)
        {
            const uint mask = unchecked(~LockToken.IsNewMask);

            uint lhsTicket = _lockTicket & mask;
            uint rhsTicket = other._lockTicket & mask;

            return lhsTicket == rhsTicket;
        }

        /// <summary>
        /// Tests an object for equality against this <see cref="LockToken"/>.
        /// </summary>
        /// <param name="obj">The object to test. If it is not a <see cref="LockToken"/>, then false is returned.</param>
        /// <returns><c>True</c> if the object is a LockToken and is equal to this one; <c>False</c> otherwise.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj is LockToken)
            {
                LockToken other = (LockToken) obj;
                return Equals(other);
            }

            return false;
        }

        /// <summary>
        /// Gets a hash code for this <see cref="LockToken"/>.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            return (_lockTicket & CompareMask).GetHashCode();
        }

        /// <summary>
        /// Creates a new <see cref="LockToken"/>.
        /// </summary>
        /// <returns>The new lock token.</returns>
        internal static LockToken CreateNew()
        {
            uint clientId = ClientInfo.ClientId;
            uint reqId;

            do
            {
                reqId = (uint)(System.Threading.Interlocked.Increment(ref s_requestId) & 255);
            } while (reqId == 0);

            // Shift the request id to the request id bits.
            reqId <<= 16;
            clientId |= reqId;

            // Mark this as a newly created lock ticket.
            clientId |= IsNewMask;

            return new LockToken(clientId);
        }

        /// <summary>
        /// Clears the new lock ticket flag.
        /// </summary>
        /// <returns>A new lock token with the "new lock" bit cleared.</returns>
        internal LockToken ClearNewLockTicketBit()
        {
            return new LockToken(_lockTicket & CompareMask);
        }

        // Extract a request ID value from the lock ticket.
        internal uint RequestId => _lockTicket & RequestIdMask;

        // Extract the client ID value from the lock ticket.
        internal uint ClientId => _lockTicket & ClientIdMask;

        /// <summary>
        /// Compares IDs embedded in the lock ticket, to ensure that a lock
        /// response is valid.
        /// </summary>
        /// <param name="originatingToken">The token in the request.</param>
        /// <param name="responseToken">The token in the response.</param>
        internal static void ValidateResponseToken(LockToken originatingToken, LockToken responseToken)
        {
            if (originatingToken.ClientId != responseToken.ClientId)
            {
                throw new InvalidOperationException("Client ID mismatch in response's lock ticket.");
            }

            if (originatingToken.RequestId != responseToken.RequestId)
            {
                throw new InvalidOperationException("Request ID mismatch in response's lock ticket.");
            }
        }

        /// <summary>
        /// Converts the <see cref="LockToken"/> to a string.
        /// </summary>
        /// <returns>A string representation of the token.</returns>
        public override string ToString()
        {
            if (_lockTicket == 0)
            {
                return "Empty";
            }

            return _lockTicket.ToString();
        }

        private const uint IsNewMask = 0x40000000u;

        /// <summary>
        /// Gets an empty <see cref="LockToken"/>, representing no lock.
        /// </summary>
        public static readonly LockToken Empty = new LockToken();
        static int s_requestId = 1;
    }
}
