using Aldator.Client.Net;
using System;
using System.Collections.Generic;

namespace Aldator.Client.InProc
{
    /// <summary>
    /// Bounded client cache that evicts either the least recently used or a random entry once
    /// its capacity, counted in entries or in bytes, is exceeded.
    /// </summary>
    public abstract class EvictionCache<T> : ClientCache<T>
    {
        private readonly Dictionary<ObjectKey, ClientCacheEntry<T>> _entries = new Dictionary<ObjectKey, ClientCacheEntry<T>>();
        // LRU order, most recently used first (LRU caches only)
        private readonly LinkedList<ClientCacheEntry<T>> _lruList;
        // Slots to draw random victims from (random caches only)
        private readonly List<ClientCacheEntry<T>> _slots;
        private readonly Random _random;
        private readonly long _capacity;
        private readonly bool _countsBytes;
        private long _used;

        private protected EvictionCache(long capacity, bool lru, bool countsBytes)
        {
            _capacity = capacity;
            _countsBytes = countsBytes;
            if (lru)
            {
                _lruList = new LinkedList<ClientCacheEntry<T>>();
            }
            else
            {
                _slots = new List<ClientCacheEntry<T>>();
                _random = new Random();
            }
        }

        internal override ClientCacheEntry<T> Get(ref ObjectKey key)
        {
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry))
                {
                    return null;
                }
                MarkUsed(entry);
                return entry;
            }
        }

        internal override void Set(ref ObjectKey key, T value, VersionToken version, int size)
        {
            lock (_entries)
            {
                RemoveEntry(key);
                var entry = new ClientCacheEntry<T>(key, value, version, size);
                _entries.Add(key, entry);
                if (_lruList != null)
                {
                    entry.Node = _lruList.AddFirst(entry);
                }
                else
                {
                    entry.Index = _slots.Count;
                    _slots.Add(entry);
                }
                _used += Cost(entry);

                while (_used > _capacity && _entries.Count > 0)
                {
                    RemoveEntry(_lruList != null ? _lruList.Last.Value.Key : _slots[_random.Next(_slots.Count)].Key);
                }
            }
        }

        internal override void Touch(ref ObjectKey key)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue(key, out var entry))
                {
                    entry.Refresh();
                    MarkUsed(entry);
                }
            }
        }

        internal override void Remove(ref ObjectKey key)
        {
            lock (_entries)
            {
                RemoveEntry(key);
            }
        }

        private long Cost(ClientCacheEntry<T> entry) => _countsBytes ? entry.Size : 1;

        private void MarkUsed(ClientCacheEntry<T> entry)
        {
            if (_lruList != null)
            {
                _lruList.Remove(entry.Node);
                _lruList.AddFirst(entry.Node);
            }
        }

        private void RemoveEntry(ObjectKey key)
        {
            if (!_entries.Remove(key, out var entry))
            {
                return;
            }
            _used -= Cost(entry);
            if (_lruList != null)
            {
                _lruList.Remove(entry.Node);
            }
            else
            {
                // Move the last slot into the freed one.
                var last = _slots[_slots.Count - 1];
                _slots[entry.Index] = last;
                last.Index = entry.Index;
                _slots.RemoveAt(_slots.Count - 1);
            }
        }
    }

    /// <summary>
    /// Client cache holding up to a number of objects, evicting the least recently used.
    /// </summary>
    public class LruEvictionCache<T> : EvictionCache<T>
    {
        public LruEvictionCache(int capacity) : base(capacity, true, false) { }
    }

    /// <summary>
    /// Client cache holding up to a number of objects, evicting random ones.
    /// </summary>
    public class RandomEvictionCache<T> : EvictionCache<T>
    {
        public RandomEvictionCache(int capacity) : base(capacity, false, false) { }
    }

    /// <summary>
    /// Client cache holding objects up to a size in bytes, evicting the least recently used.
    /// </summary>
    public class LruMemoryEvictionCache<T> : EvictionCache<T>
    {
        public LruMemoryEvictionCache(long maxMemory) : base(maxMemory, true, true) { }
    }

    /// <summary>
    /// Client cache holding objects up to a size in bytes, evicting random ones.
    /// </summary>
    public class RandomMemoryEvictionCache<T> : EvictionCache<T>
    {
        public RandomMemoryEvictionCache(long maxMemory) : base(maxMemory, false, true) { }
    }
}
