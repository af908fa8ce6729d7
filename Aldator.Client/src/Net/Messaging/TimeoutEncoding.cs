using System;

namespace Aldator.Client.Net.Messaging
{
    static class TimeoutEncoding
    {
        // Bits 0..21 are the timeout value in seconds.
        // The remaining bits (22..31) signify the granularity of the timeout value.
        const uint SecondsGranularityMask = 0x10000000;
        const uint MaxTimeoutInSeconds = 4194303; // 2^22 - 1

        public static int ToScaleoutTimeout(this TimeSpan timeout)
        {
            uint timeoutInSeconds = Convert.ToUInt32(timeout.TotalSeconds);

            if (timeoutInSeconds > MaxTimeoutInSeconds)
                throw new ArgumentOutOfRangeException("timeout", $"Timeout cannot exceed {MaxTimeoutInSeconds} seconds");

            return (int)(timeoutInSeconds | SecondsGranularityMask);
        }
    }
}
