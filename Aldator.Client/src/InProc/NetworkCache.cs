using Aldator.Client.Net;

namespace Aldator.Client.InProc
{
    /// <summary>
    /// Holds serialized copies of recently read objects up to MaxMemory bytes, least recently used
    /// evicted first. A capacity of zero keeps nothing.
    /// </summary>
    internal class NetworkCache
    {
        private readonly LruMemoryEvictionCache<byte[]> _cache;

        public NetworkCache(long maxMemory)
        {
            MaxMemory = maxMemory;
            _cache = new LruMemoryEvictionCache<byte[]>(maxMemory);
        }

        public long MaxMemory { get; }

        public ClientCacheEntry<byte[]> Get(ref ObjectKey key) => _cache.Get(ref key);
        public void Set(ref ObjectKey key, byte[] bytes, VersionToken version) => _cache.Set(ref key, bytes, version, bytes.Length);
        public void Touch(ref ObjectKey key) => _cache.Touch(ref key);
        public void Remove(ref ObjectKey key) => _cache.Remove(ref key);
    }
}
