namespace Aldator.Client.Net
{
    using System.Collections.Generic;

    /// <summary>
    /// Retry with exponential backoff.
    /// </summary>
    /// <remarks>
    /// Returns timeout delays increasingly up to a maximum delay time.
    /// </remarks>
    static class ExponentialBackoffSequence
    {
        // Adjustable.  These are good defaults.
        const double InitialInterval = 1.0;

        static readonly System.Threading.ThreadLocal<System.Random> _tlsRand =
            new System.Threading.ThreadLocal<System.Random>(() => new System.Random(System.Guid.NewGuid().GetHashCode()));

        public static IEnumerator<int> Create(int maxDelayMilliseconds)
        {
            int retryAttempt = 0;

            while (true)
            {
                // Calculate the next exponential sequence.
                double interval = InitialInterval * System.Math.Pow(2, retryAttempt);

                // Do not exceed maximum.
                if (interval > maxDelayMilliseconds)
                {
                    interval = maxDelayMilliseconds;
                }

                // Add jitter.
                double jitter = _tlsRand.Value.NextDouble() / 10.0;

                // Use integer space to avoid rounding issues near zero.
                if ((_tlsRand.Value.Next() & 0x1) == 0)
                {
                    jitter *= -1;
                }

                // Adjust the interval with the jitter delta.
                interval += (interval * jitter);

                yield return (int)interval;

                retryAttempt++;
            }
        }
    }
}
