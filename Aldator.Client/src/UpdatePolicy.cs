using System;

namespace Aldator.Client
{
    /// <summary>
    /// Changes to an object's policy applied by an update.
    /// </summary>
    public class UpdatePolicy
    {
        /// <summary>
        /// New timeout for the object. A negative value (the default) keeps the current timeout.
        /// </summary>
        public TimeSpan Timeout { get; set; } = System.Threading.Timeout.InfiniteTimeSpan;

        /// <summary>
        /// Timeout type applied together with <see cref="Timeout"/>.
        /// </summary>
        public TimeoutType TimeoutType { get; set; }

        /// <summary>
        /// Name of the cache the object moves to, or null.
        /// </summary>
        public string NewCacheName { get; set; }
    }
}
