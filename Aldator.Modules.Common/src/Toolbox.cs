/*
 * Static helpers that find the first IPv4 address of the local host, read an enum member's Display
 * name, and produce an endless sequence of jittered exponential backoff delays capped at a
 * maximum.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Aldator.Modules.Common;

public static class Toolbox
{
    public static string GetLocalIPAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            // Takes the first IPv4 entry in DNS order; IPv6 addresses are skipped, and a host with
            // none throws.
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }
        throw new Exception("No network adapters with an IPv4 address was detected.");
    }

    /// <summary>
    /// Looks up the member named by ToString; a value with no named member, such as a combined
    /// flag, makes First throw. Returns null when no DisplayAttribute is present.
    /// </summary>
    public static string? GetDisplayName(this Enum enumValue)
    {
        return enumValue.GetType()
                        .GetMember(enumValue.ToString())
                        .First()
                        .GetCustomAttribute<DisplayAttribute>()
                        ?.GetName();
    }

    public static class ExponentialBackoffSequence
    {
        /// <summary>
        /// One Random per thread, each seeded from a new Guid, so threads neither share an instance
        /// nor start from the same seed.
        /// </summary>
        private static ThreadLocal<Random> _tlsRand = new ThreadLocal<Random>(() => new Random(Guid.NewGuid().GetHashCode()));

        /// <summary>
        /// Infinite iterator read one value per MoveNext. Delays double from 1 ms, cap at the
        /// maximum, then shift by up to ±10%: with max 1000 they run about 1, 2, 4 … 512, then 1000
        /// each varied by up to 100; truncation can make the first value 0.
        /// </summary>
        public static IEnumerator<int> Create(int maxDelayMilliseconds)
        {
            const double InitialIntervalMs = 1;
            int retryAttempt = 0;

            while (true)
            {
                double temp = InitialIntervalMs * Math.Pow(2, retryAttempt); // exponential backoff

                if (temp > maxDelayMilliseconds) // is our temp variable bigger than max?
                    temp = maxDelayMilliseconds; // then regardless use maximum

                double randomFloat = _tlsRand.Value!.NextDouble() / 10.0d;

                if ((_tlsRand.Value!.Next() & 1) == 0)
                    randomFloat = -randomFloat;

                temp = temp + temp * randomFloat;
                yield return (int)temp;
                retryAttempt++;
            }
        }
    }
}
