using Aldator.Client.Net;

namespace Aldator.Client.InProc
{
    /// <summary>
    /// Spreads keys over several client caches by key hash, so concurrent readers contend less.
    /// </summary>
    public class PartitionedClientCache<T> : ClientCache<T>
    {
        private readonly ClientCache<T>[] _partitions;

        public PartitionedClientCache(ClientCache<T>[] partitions)
        {
            _partitions = partitions;
        }

        private ClientCache<T> Partition(ref ObjectKey key) => _partitions[(uint)key.GetHashCode() % (uint)_partitions.Length];

        internal override ClientCacheEntry<T> Get(ref ObjectKey key) => Partition(ref key).Get(ref key);
        internal override void Set(ref ObjectKey key, T value, VersionToken version, int size) => Partition(ref key).Set(ref key, value, version, size);
        internal override void Touch(ref ObjectKey key) => Partition(ref key).Touch(ref key);
        internal override void Remove(ref ObjectKey key) => Partition(ref key).Remove(ref key);
    }
}
