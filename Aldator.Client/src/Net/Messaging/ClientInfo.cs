using System;
using System.Diagnostics;

namespace Aldator.Client.Net.Messaging
{
    static class ClientInfo
    {
        // the process id is used in every request and the Process class doesn't cache it
        public static uint ProcessId { get; } = (uint)Process.GetCurrentProcess().Id;

        public static ushort ClientId { get; } = CreateClientId();
        private static ushort CreateClientId()
        {
            // Generate a somewhat unique client id (uniqueness isn't very important as we should only need
            // it for logging and packet capture based debugging)
            const int hashPrimative = 17;
            const int hashMultiplyer = 23;

            ushort hash = hashPrimative;
            unchecked
            {
                hash = (ushort)(hash * hashMultiplyer + ProcessId);
                hash = (ushort)(hash * hashMultiplyer + new Random().Next());
            }

            return hash;
        }
    }
}
