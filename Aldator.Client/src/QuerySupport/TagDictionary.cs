/*
 * Turns sets of tag strings into SparseBitmaps, one bit per tag, using a case-insensitive
 * tag-to-index map held in a volatile field. Lookups use a snapshot of that map; the first unknown
 * tag sends the whole tag list to an update that returns a new map and one index per tag, and the
 * new map replaces the field. The generic subclass keeps one map per host cache id in a shared
 * grid cache, first through an exclusive read-or-add, later through a versioned optimistic update
 * that falls back to an exclusive read when the version no longer matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport {
  internal abstract class TagDictionary {
    [Serializable]
    protected class TagToIndexMap : Dictionary<string, int>, ISerializable {
      public TagToIndexMap() : base(0, System.StringComparer.CurrentCultureIgnoreCase) { }

      /// <summary>
      /// Copies entries and the counter so new tags continue numbering after the source's; the
      /// reverse map starts empty and is rebuilt when first needed.
      /// </summary>
      public TagToIndexMap(TagToIndexMap copyFrom) : base(copyFrom, System.StringComparer.CurrentCultureIgnoreCase) {
        _maxIndexInUse = copyFrom._maxIndexInUse;
      }

      private int AllocateIndex() {
        // The counter starts at -1, so the first tag gets 0 and the second 1.
        return Interlocked.Increment(ref _maxIndexInUse);
      }

      public int AddTag(string tag) {
        int index = AllocateIndex();
        // Dictionary.Add throws on a tag already present, so AddTags checks TryGetValue first; the
        // reverse map is only updated once it has been built.
        Add(tag, index);
        if (null != reverseMap) {
          reverseMap.Add(index, tag);
        }
        return index;
      }

      public int BitsRequired {
        get {
          // One more than the highest index handed out: tags numbered 0 to 4 need 5 bits, and an
          // empty map needs 0.
          return _maxIndexInUse + 1;
        }
      }

      /// <summary>
      /// Index-to-tag lookup, filled from all entries on the first GetTag call and not serialized.
      /// </summary>
      private Dictionary<int, string> reverseMap = null; // Only constructed on first access
      /// <summary>
      /// Returns null when no tag has this index.
      /// </summary>
      public string GetTag(int index) {
        if (null == reverseMap) {
          reverseMap = new Dictionary<int, string>(Count);
          foreach (var kvp in this) {
            reverseMap.Add(kvp.Value, kvp.Key);
          }
        }
        string result;
        if (reverseMap.TryGetValue(index, out result)) {
          return result;
        }
        return null;
      }

      public string[] GetAllTags() {
        return Keys.ToArray();
      }

      // Implement ISerializable so we control index allocation when deserializing
      protected TagToIndexMap(SerializationInfo information, StreamingContext context)
        : base(information, context) {
        // Restoring the counter lets tags added after deserialization continue past existing
        // indexes instead of reusing them.
        _maxIndexInUse = information.GetInt32("_maxIndexInUse");
        reverseMap = null;
      }

      public override void GetObjectData(SerializationInfo info, StreamingContext context) {
        base.GetObjectData(info, context);
        // The counter is stored beside the dictionary data so the deserializing constructor can
        // read it back.
        info.AddValue("_maxIndexInUse", _maxIndexInUse);
      }

      private volatile int _maxIndexInUse = -1;
    }

    /// <summary>
    /// Given the current map and the full tag list, an implementation returns the map to use from
    /// then on and one index per tag, in tag order.
    /// </summary>
    private protected abstract Task<(TagToIndexMap, int[])> UpdateTagDictionaryAsync(TagToIndexMap currentMap, params string[] tags);

    private protected abstract (TagToIndexMap, int[]) UpdateTagDictionary(TagToIndexMap currentMap, params string[] tags);

    public TagDictionary() { }

    /// <summary>
    /// Replaced as a whole after updates and not edited in place here; readers copy it into a local
    /// so one call works against a single map.
    /// </summary>
    private volatile TagToIndexMap _tagToIndexMap = new TagToIndexMap();

    public async Task<SparseBitmap> GetBitsCorrespondingToAsync(IEnumerable<string> tags) {
      if (null == tags) {
        throw new ArgumentNullException(nameof(tags));
      }

      var map = _tagToIndexMap;
      // The bitmap starts with the map's bit count as its length, so Not on it covers every known
      // tag.
      var result = new SparseBitmap(map.BitsRequired);
      var needToUpdateMap = false;
      foreach (var tag in tags) {
        if (map.TryGetValue(tag, out var index)) {
          result[index] = true;
        } else {
          needToUpdateMap = true;
          // Stops at the first unknown tag; the update returns indexes for all tags, so bits
          // already set here are simply set again.
          break;
        }
      }

      if (!needToUpdateMap) {
        return result;
      }

      // There was at least one suspected unknown tag
      var (updatedMap, indexes) =
        await UpdateTagDictionaryAsync(_tagToIndexMap, tags.ToArray()).ConfigureAwait(false);

      // The updated map replaces the field for later lookups; bits past the starting length extend
      // the bitmap as they are set.
      _tagToIndexMap = updatedMap;
      foreach (var index in indexes) {
        result[index] = true;
      }

      return result;
    }

    /// <summary>
    /// Same steps as GetBitsCorrespondingToAsync, with the blocking update.
    /// </summary>
    public SparseBitmap GetBitsCorrespondingTo(IEnumerable<string> tags) {
      if (null == tags) {
        throw new ArgumentNullException(nameof(tags));
      }

      var map = _tagToIndexMap;
      var result = new SparseBitmap(map.BitsRequired);
      var needToUpdateMap = false;
      foreach (var tag in tags) {
        if (map.TryGetValue(tag, out var index)) {
          result[index] = true;
        } else {
          needToUpdateMap = true;
          break;
        }
      }

      if (!needToUpdateMap) {
        return result;
      }

      // There was at least one unknown tag
      var (updatedMap, indexes) =
        UpdateTagDictionary(_tagToIndexMap, tags.ToArray());

      _tagToIndexMap = updatedMap;
      foreach (var index in indexes) {
        result[index] = true;
      }

      return result;
    }

    protected static TagToIndexMap tagToIndexMapTemplate = new TagToIndexMap();
  }

  internal class TagDictionary<TKey, TValue> : TagDictionary {
    /// <summary>
    /// Fixed text in the name of the shared dictionary cache, so every instance on the same grid
    /// connection opens the same cache and keys its map by host cache id.
    /// </summary>
    const string NameUniquifier = "3ACFB744-DF6B-4208-9F4A-3F88B77E62AB";

    Cache<uint, TagToIndexMap> _tagDictionaryCache;
    uint _hostCacheId;
    Cache<TKey, TValue> _hostCache;
    /// <summary>
    /// Empty until a write succeeds; it selects between the exclusive read-or-add path and the
    /// optimistic path, and holds the version the next optimistic update checks.
    /// </summary>
    VersionToken _versionToken = VersionToken.Empty;

    public TagDictionary(Cache<TKey, TValue> cache) {
      _hostCache = cache;
      _hostCacheId = cache.Id;

      _tagDictionaryCache = new CacheBuilder<uint, TagToIndexMap>($"TagDictionary {NameUniquifier}", cache.Store.GridConnection)
        .SetClientCache("LRU", 0)
        .UseJsonSerialization() // no default serializer serves TagToIndexMap, so Build would throw
        .Build();
    }

    /// <summary>
    /// Returns the given map unchanged, with an empty index array, when no tags are supplied;
    /// otherwise it copies the map and adds missing tags, leaving the input map untouched. Indexes
    /// line up with newTags: with {a: 0} and tags [a, b, B], b is added as 1 and B matches it
    /// case-insensitively, giving [0, 1, 1].
    /// </summary>
    private (TagToIndexMap, int[]) AddTags(TagToIndexMap currentMap, params string[] newTags) {
      var indexes = new int[newTags.Length];
      TagToIndexMap workMap = currentMap;
      if (0 != newTags.Length) {
        workMap = new TagToIndexMap(currentMap);
        int i = 0;
        foreach (var tag in newTags) {
          if (!workMap.TryGetValue(tag, out var index)) {
            indexes[i++] = workMap.AddTag(tag);
          } else {
            indexes[i++] = index;
          }
        }
      }
      return (workMap, indexes);
    }
    /// <summary>
    /// Without a version, reads the stored map under an exclusive lock or adds one built from the
    /// local map; with a version, writes the locally extended map only if the stored version still
    /// matches. Each successful write refreshes the saved version, and any other outcome throws.
    /// </summary>
    private protected override async Task<(TagToIndexMap, int[])> UpdateTagDictionaryAsync(TagToIndexMap currentMap, params string[] newTags) {
      if (_versionToken.IsEmpty) {
        int[] indexes = null;
        CacheResponse<uint, TagToIndexMap> response =
          await _tagDictionaryCache.ReadExclusiveOrAddAsync(_hostCacheId, () => {
            var (updatedMap, i) = AddTags(currentMap, newTags);
            indexes = i;
            return updatedMap;
          }).ConfigureAwait(false);

        if (response.Result == ServerResult.Added) {
          _versionToken = response.Version;
          return (response.Value, indexes);
        } else if (response.Result == ServerResult.Retrieved) {
          // Update and release
          var (updatedMap, i) = AddTags(response.Value, newTags);

          // The stored map may hold tags from other clients, so the tags are merged into it and
          // written back with the lock token from the exclusive read.
          var updateResponse =
            await _tagDictionaryCache.UpdateAndReleaseExclusiveAsync(_hostCacheId, updatedMap, response.LockToken).ConfigureAwait(false);

          if (updateResponse.Result == ServerResult.Updated) {
            _versionToken = updateResponse.Version;
            return (updatedMap, i);
          }
        }
        throw new InvalidOperationException("Unable to add / update tag dictionary");
      } else {
        // Try optimistic update
        var (updatedMap, indexes) = AddTags(currentMap, newTags);
        var updateResponse =
          await _tagDictionaryCache.UpdateOptimisticAsync(_hostCacheId, updatedMap, _versionToken).ConfigureAwait(false);

        if (updateResponse.Result == ServerResult.Updated) {
          _versionToken = updateResponse.Version;
          return (updatedMap, indexes);
        } else if (updateResponse.Result == ServerResult.VersionMismatchError) {

          // Try an exclusive read (increments the version, but probably indicates we are interested in updating)
          CacheResponse<uint, TagToIndexMap> readResponse =
            await _tagDictionaryCache.ReadExclusiveAsync(_hostCacheId).ConfigureAwait(false);

          // Indexes are recomputed against the map just read, discarding those from the failed
          // attempt, since other clients may have taken the same numbers.
          if (readResponse.Result == ServerResult.Retrieved) {
            (updatedMap, indexes) = AddTags(readResponse.Value, newTags);

            // Update and release (no version check required)
            var finalResponse =
              await _tagDictionaryCache.UpdateAndReleaseExclusiveAsync(_hostCacheId, updatedMap, readResponse.LockToken).ConfigureAwait(false);

            if (finalResponse.Result == ServerResult.Updated) {
              _versionToken = finalResponse.Version;
              return (updatedMap, indexes);
            }
          }
        }
        throw new InvalidOperationException("Unable to update tag dictionary");
      }
    }

    /// <summary>
    /// Blocking counterpart of UpdateTagDictionaryAsync, with the same branches and outcomes.
    /// </summary>
    private protected override (TagToIndexMap, int[]) UpdateTagDictionary(TagToIndexMap currentMap, params string[] newTags) {
      if (_versionToken.IsEmpty) {
        int[] indexes = null;
        CacheResponse<uint, TagToIndexMap> response =
          _tagDictionaryCache.ReadExclusiveOrAdd(_hostCacheId, () => {
            var (updatedMap, i) = AddTags(currentMap, newTags);
            indexes = i;
            return updatedMap;
          });

        if (response.Result == ServerResult.Added) {
          _versionToken = response.Version;
          return (response.Value, indexes);
        } else if (response.Result == ServerResult.Retrieved) {
          // Update and release
          var (updatedMap, i) = AddTags(response.Value, newTags);

          var updateResponse =
            _tagDictionaryCache.UpdateAndReleaseExclusive(_hostCacheId, updatedMap, response.LockToken);

          if (updateResponse.Result == ServerResult.Updated) {
            _versionToken = updateResponse.Version;
            return (updatedMap, i);
          }
        }
        throw new InvalidOperationException("Unable to add / update tag dictionary");
      } else {
        // Try optimistic update
        var (updatedMap, indexes) = AddTags(currentMap, newTags);
        var updateResponse =
          _tagDictionaryCache.UpdateOptimistic(_hostCacheId, updatedMap, _versionToken);

        if (updateResponse.Result == ServerResult.Updated) {
          _versionToken = updateResponse.Version;
          return (updatedMap, indexes);
        } else if (updateResponse.Result == ServerResult.VersionMismatchError) {

          // Try an exclusive read (increments the version, but probably indicates we are interested in updating)
          CacheResponse<uint, TagToIndexMap> readResponse =
            _tagDictionaryCache.ReadExclusive(_hostCacheId);

          if (readResponse.Result == ServerResult.Retrieved) {
            (updatedMap, indexes) = AddTags(readResponse.Value, newTags);
            // Update and release (no version check required)
            var finalResponse =
              _tagDictionaryCache.UpdateAndReleaseExclusive(_hostCacheId, updatedMap, readResponse.LockToken);

            if (finalResponse.Result == ServerResult.Updated) {
              _versionToken = finalResponse.Version;
              return (updatedMap, indexes);
            }
          }
        }
        throw new InvalidOperationException("Unable to update tag dictionary");
      }
    }
  }
}
