using Aldator.Client.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Aldator.Client.InProc
{
    /// <summary>
    /// Client-side cache of deserialized objects, consulted by reads before the grid is asked.
    /// </summary>
    /// <typeparam name="T">Type of the cached objects.</typeparam>
    public abstract class ClientCache<T>
    {
        // Returns the entry for the key, or null on a miss.
        internal abstract ClientCacheEntry<T> Get(ref ObjectKey key);
        // Adds or replaces the entry; size is the object's size figure used by memory-bounded caches.
        internal abstract void Set(ref ObjectKey key, T value, VersionToken version, int size);
        // Marks the entry as confirmed by the grid, restarting its age.
        internal abstract void Touch(ref ObjectKey key);
        internal abstract void Remove(ref ObjectKey key);
    }

    /// <summary>
    /// One cached object with the version it was read at and the time it was last confirmed.
    /// </summary>
    internal class ClientCacheEntry<T>
    {
        private long _timestamp = Stopwatch.GetTimestamp();

        internal ClientCacheEntry(ObjectKey key, T value, VersionToken version, int size)
        {
            Key = key;
            Value = value;
            Version = version;
            Size = size;
        }

        public ObjectKey Key { get; }
        public T Value { get; }
        public VersionToken Version { get; }
        public int Size { get; }
        public TimeSpan Age => Stopwatch.GetElapsedTime(_timestamp);

        internal void Refresh() => _timestamp = Stopwatch.GetTimestamp();

        // Position in the owning eviction cache (LRU list node or random slot index).
        internal LinkedListNode<ClientCacheEntry<T>> Node;
        internal int Index;
    }
}
