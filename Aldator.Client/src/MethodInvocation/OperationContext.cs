using System.Threading;

namespace Aldator.Client.MethodInvocation
{
    /// <summary>
    /// Passed to <see cref="ForEach{TKey, TValue}.Evaluate"/> for each object of an invoke.
    /// </summary>
    public class OperationContext<TKey, TValue>
    {
        internal OperationContext(Cache<TKey, TValue> cache, CancellationToken cancellationToken, VersionToken version)
        {
            Cache = cache;
            CancellationToken = cancellationToken;
            Version = version;
        }

        /// <summary>
        /// The cache the invoke runs on.
        /// </summary>
        public Cache<TKey, TValue> Cache { get; }

        /// <summary>
        /// Cancelled when the invoke's timeout elapses.
        /// </summary>
        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Version of the object when the grid supplied one, otherwise empty.
        /// </summary>
        public VersionToken Version { get; }
    }
}
