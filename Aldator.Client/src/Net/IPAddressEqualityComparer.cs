/*
 * Gives hashed collections an IPAddress comparer. Equality defers to object.Equals. IPv4 addresses
 * get a hash computed from their four bytes, and other address families fall back to the address's
 * own hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Aldator.Client.Net
{
    class IPAddressEqualityComparer : IEqualityComparer<IPAddress>
    {
        public bool Equals(IPAddress x, IPAddress y)
        {
            // object.Equals returns true when both are null and false when only one is, and
            // otherwise defers to IPAddress.Equals.
            return object.Equals(x, y);
        }

        public int GetHashCode(IPAddress obj)
        {
            // IPAddress implementation of GetHashCode is broken for inproc/loopback addresses defined
            // in .net core.

            byte[] bytes = obj.GetAddressBytes();
            if (obj.AddressFamily == AddressFamily.InterNetwork)
            {
                unchecked
                {
                    uint hash = (uint)bytes[0] 
                              | (uint)bytes[1] << 8 
                              | (uint)bytes[2] << 16 
                              | (uint)bytes[3] << 24;
                    // finalize hash
                    hash = ((hash >> 16) ^ hash) * 0x45d9f3b;
                    hash = ((hash >> 16) ^ hash) * 0x45d9f3b;
                    hash = ((hash >> 16) ^ hash);
                    return (int)hash;
                }
            }
            else
            {
                return obj.GetHashCode();
            }
        }
    }
}
