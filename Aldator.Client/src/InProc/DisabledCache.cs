using Aldator.Client.Net;

namespace Aldator.Client.InProc
{
    /// <summary>
    /// Client cache that holds nothing, so every read goes to the grid.
    /// </summary>
    public class DisabledCache<T> : ClientCache<T>
    {
        internal override ClientCacheEntry<T> Get(ref ObjectKey key) => null;
        internal override void Set(ref ObjectKey key, T value, VersionToken version, int size) { }
        internal override void Touch(ref ObjectKey key) { }
        internal override void Remove(ref ObjectKey key) { }
    }
}
