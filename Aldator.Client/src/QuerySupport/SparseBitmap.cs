/*
 * Stores a set of bit indexes as an offset-sorted array of 32-bit chunks, each pairing a chunk
 * offset (the index rounded down to a multiple of 32) with a word of bits, so unset ranges take no
 * space. FindChunkIndexFor binary-searches that order, which the indexer, Insert and the merge
 * loops preserve. And, Or, Not and Clear(SparseBitmap) modify this instance in place and return
 * it, while the Matches methods only compare. ToByteArray and the byte-array constructor exchange
 * chunks as Int32 offset and bits pairs, and BitLength bounds the range Not complements.
 */
using Aldator.Client.QuerySupport.TypeSystem;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport {
  [System.Serializable]
  public sealed class SparseBitmap {
    [System.Serializable]
    private struct OffsetValuePair {
      /// <summary>
      /// ANDing with indexMask (-32) clears the low five bits, rounding down to the chunk start: 70
      /// gives 64, and 31 gives 0.
      /// </summary>
      public static int GetChunkOffset(int bitIndex) {
        return bitIndex & indexMask;
      }

      public static int CombineBits(int bitIndex, int bits, bool value) {
        // bitIndex & 31 picks the position inside the chunk: for 70 that is 6, so mask is 64.
        // Position 31 sets the sign bit, which is why Bits can be negative.
        int mask = 1 << (bitIndex & ~indexMask);
        if (value) {
          // The compound assignment only changes the parameter copy; callers use the returned
          // value.
          return (bits |= mask);
        } else {
          return (bits &= ~mask);
        }
      }

      /// <summary>
      /// Builds the chunk that holds bitIndex with only that bit set, or with no bits when value is
      /// false.
      /// </summary>
      public OffsetValuePair(int bitIndex, bool value) {
        ChunkOffset = GetChunkOffset(bitIndex);
        this.Bits = CombineBits(bitIndex, 0, value);
      }

      /// <summary>
      /// Keeps the bit word of another pair but places it at the chunk holding bitIndex; Not uses
      /// this to lay down all-ones chunks at new offsets.
      /// </summary>
      public OffsetValuePair(int bitIndex, OffsetValuePair takeBitsFrom) {
        ChunkOffset = GetChunkOffset(bitIndex);
        Bits = takeBitsFrom.Bits;
      }

      public bool GetBit(int bitIndex) {
        // A pair only holds the 32 bits from ChunkOffset upward, so an index from another chunk
        // throws instead of touching the wrong bit.
        if (GetChunkOffset(bitIndex) != ChunkOffset) {
          throw new ArgumentOutOfRangeException(nameof(bitIndex), bitIndex, "Supplied bitIndex is not contained in chunk");
        }
        int mask = 1 << (bitIndex & ~indexMask);
        return (mask & Bits) != 0;
      }

      public void SetBit(int bitIndex, bool value) {
        if (GetChunkOffset(bitIndex) != ChunkOffset) {
          throw new ArgumentOutOfRangeException(nameof(bitIndex), bitIndex, "Supplied bitIndex is not contained in chunk");
        }
        Bits = CombineBits(bitIndex, Bits, value);
      }

      /// <summary>
      /// -32 in two's complement has every bit set except the low five, so it masks to the chunk
      /// start and, complemented, gives 31 for the in-chunk position.
      /// </summary>
      const int indexMask = -BitsPerChunk;
      public int ChunkOffset;
      public int Bits;
    }

    const int BitsPerChunk = 32;
    /// <summary>
    /// Only the first _chunkCount entries are live, sorted by ascending ChunkOffset with no
    /// repeated offset; slots past that are spare capacity that the removal helpers reset to
    /// default.
    /// </summary>
    OffsetValuePair[] _bitChunks;
    int _chunkCount;
    /// <summary>
    /// Logical length: grown by the indexer setter, raised to the larger of both operands by And
    /// and Or, derived from the last chunk on deserialization, and reset only by Clear(); Not
    /// complements up to it.
    /// </summary>
    int _bitLength;

    internal SparseBitmap() {
      _bitChunks = new OffsetValuePair[1];
      _chunkCount = 0;
      _bitLength = 0;
    }

    /// <summary>
    /// Sets the logical length without creating chunks, so Not on a fresh bitmap of length 64
    /// yields two all-ones chunks.
    /// </summary>
    internal SparseBitmap(int initialBitLength) {
      _bitChunks = new OffsetValuePair[1];
      _chunkCount = 0;
      _bitLength = initialBitLength;
    }

    internal SparseBitmap(SparseBitmap copyFrom) {
      // The array is sized to the exact chunk count; when the source is empty it has length zero,
      // and EnsureCapacity grows it to four on the first insert.
      _bitChunks = new OffsetValuePair[copyFrom._chunkCount];
      System.Array.Copy(copyFrom._bitChunks, _bitChunks, copyFrom._chunkCount);
      _chunkCount = copyFrom.ChunkCount;
      _bitLength = copyFrom.BitLength;
    }

    internal SparseBitmap(byte[] bytes, int offset, int count) {
      // Each entry is the struct's marshalled size, eight bytes for its two Int32 fields, so 24
      // bytes decode to three chunks and a count of 20 throws.
      int entryLength = Marshal.SizeOf(typeof(OffsetValuePair));
      if (count / entryLength * entryLength != count) {
        throw new ArgumentException("Invalid serialized SparseBitmap");
      }
      _chunkCount = count / entryLength;
      _bitLength = 0;

      _bitChunks = new OffsetValuePair[_chunkCount];

      // Entries are read in stored order, offset then bits, with no sorting, so the bytes must
      // come from ToByteArray or data ordered the same way.
      var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes, offset, count));
      for (int i =0; i < _chunkCount; ++i) {
        int j = reader.ReadInt32();
        _bitChunks[i].ChunkOffset = j;
        // Each iteration overwrites the length, leaving the last chunk's offset plus 32: chunks at
        // 0 and 64 give 96, whatever bits were set.
        _bitLength = j + BitsPerChunk;

        // Because we know it is a .NET serialized class, we don't have to convert endianness
        _bitChunks[i].Bits = reader.ReadInt32();
      }
    }

    int ChunkCount => _chunkCount;

    /// <summary>
    /// True only when no chunk is stored; a bitmap with a nonzero BitLength but no set bits still
    /// counts as empty.
    /// </summary>
    internal bool IsEmpty => ChunkCount == 0;

    internal int BitLength => _bitLength;

    internal void Clear() {
      // Drops all chunks and resets BitLength to zero, unlike Clear(SparseBitmap), which only
      // removes given bits.
      _bitChunks = new OffsetValuePair[1];
      _chunkCount = 0;
      _bitLength = 0;
    }

    internal bool this[int index] {
      get {
        // A negative result means no chunk holds this index, so the bit is unset.
        int chunkIndex = FindChunkIndexFor(index);
        if (chunkIndex < 0) {
          return false;
        }
        return _bitChunks[chunkIndex].GetBit(index);
      }
      set {
        // The length grows even when the bit is set to false, so a later Not covers this index.
        if (index + 1 > _bitLength) {
          _bitLength = index + 1;
        }

        int chunkIndex = FindChunkIndexFor(index);
        if (chunkIndex < 0) {
          if (!value) {
            return; // Setting to a default value in a new chunk, so just return
          }
          // ~chunkIndex recovers the insertion point that keeps chunks sorted by offset.
          Insert(~chunkIndex, new OffsetValuePair(index, value));
        } else {
          _bitChunks[chunkIndex].SetBit(index, value);
          if (!value) {
            // Removing a chunk that has become zero keeps only chunks with set bits, which IsEmpty
            // relies on.
            if (_bitChunks[chunkIndex].Bits == 0) {
              RemoveAt(chunkIndex);
            }
          }
        }
      }
    }

    /// <summary>
    /// Intersects in place by walking both sorted chunk lists together; RemoveAt shifts the next
    /// chunk into myIdx, so the index is not advanced after a removal. Example: this {0: 0b1010,
    /// 32: 0b1} and value {0: 0b0110} leave {0: 0b0010}, and the chunk at 32 is removed after the
    /// loop.
    /// </summary>
    internal SparseBitmap And(SparseBitmap value) {
      int myIdx = 0;
      int valIdx = 0;
      while (myIdx < _chunkCount && valIdx < value._chunkCount) {
        int myStart = _bitChunks[myIdx].ChunkOffset;
        int valStart = value._bitChunks[valIdx].ChunkOffset;
        if (myStart < valStart) {
          // Our bits unmatched by value are false: remove them
          RemoveAt(myIdx);
        } else if (myStart > valStart) {
          // A value chunk with no counterpart here cannot add bits to an intersection, so it is
          // skipped.
          valIdx++;
        } else {
          _bitChunks[myIdx].Bits &= value._bitChunks[valIdx++].Bits;
          if (_bitChunks[myIdx].Bits == 0) {
            RemoveAt(myIdx);
          } else {
            ++myIdx;
          }
        }
      }
      if (myIdx < _chunkCount) {
        // Chunks left after value runs out have nothing to intersect with and are removed
        // together.
        RemoveRange(myIdx, _chunkCount - myIdx);
      }
      if (value._bitLength > _bitLength) {
        _bitLength = value._bitLength;
      }
      return this;
    }
    /// <summary>
    /// Unites in place with the same paired walk, copying value's chunks in where this bitmap has
    /// none and ORing words where offsets match.
    /// </summary>
    internal SparseBitmap Or(SparseBitmap value) {
      int myIdx = 0;
      int valIdx = 0;
      while (myIdx < _chunkCount && valIdx < value._chunkCount) {
        int myStart = _bitChunks[myIdx].ChunkOffset;
        int valStart = value._bitChunks[valIdx].ChunkOffset;
        if (myStart < valStart) {
          // Our chunks unmatched by value are respected: do nothing here
          ++myIdx;
        } else if (myStart > valStart) {
          // Value chunks exist that are not in this sparse bitmap: copy them over
          Insert(myIdx++, value._bitChunks[valIdx++]);
        } else {
          _bitChunks[myIdx++].Bits |= value._bitChunks[valIdx++].Bits;
        }
      }
      // Any remaining value chunks lie past every chunk here, so appending keeps the offset order.
      while (valIdx < value._chunkCount) {
        // Value chunks exist that are not in this sparse bitmap: copy them over
        Add(value._bitChunks[valIdx++]);
      }
      if (value._bitLength > _bitLength) {
        _bitLength = value._bitLength;
      }
      return this;
    }
    /// <summary>
    /// Complements every chunk from offset 0 up to BitLength, creating all-ones chunks where none
    /// exist and removing chunks that become zero. Whole chunks are flipped, so with BitLength 40
    /// and no chunks the result sets bits 0 through 63.
    /// </summary>
    internal SparseBitmap Not() {
      // A pair built with false has no bits; complementing gives all 32 bits set, the word used to
      // fill missing chunks.
      var maxBits = new OffsetValuePair(0, false);
      maxBits.Bits = ~maxBits.Bits;
      int i = 0;
      for (int j = 0; j < BitLength; j+= BitsPerChunk) {
        if (i >= _chunkCount) {
          // Beyond our chunks entirely -- append enough entries to fill to this.BitLength
          Add(new OffsetValuePair(j, maxBits));
          ++i;
        } else if (_bitChunks[i].ChunkOffset == j) {
          _bitChunks[i].Bits = ~_bitChunks[i].Bits;
          if (_bitChunks[i].Bits ==0) {
            // Removal here due to complement being all zero
            RemoveAt(i);
          } else {
            ++i;
          }
        } else {
          Insert(i++, new OffsetValuePair(j, maxBits));
        }
      }
      return this;
    }

    /// <summary>
    /// Removes in place every bit that is set in bitsToClear, giving this AND NOT bitsToClear;
    /// chunks without a counterpart are kept and BitLength is not changed.
    /// </summary>
    internal SparseBitmap Clear(SparseBitmap bitsToClear) {
      int i = 0;
      int j = 0;
      while (i < _chunkCount && j < bitsToClear._chunkCount) {
        int myStart = _bitChunks[i].ChunkOffset;
        int otherStart = bitsToClear._bitChunks[j].ChunkOffset;

        if (myStart < otherStart) {
          // Our chunks unmatched by other are respected: do nothing here
          ++i;
        } else if (myStart > otherStart) {
          // Leave the other bits as is
          ++j;
        } else {
          _bitChunks[i].Bits &= ~bitsToClear._bitChunks[j++].Bits;
          if (_bitChunks[i].Bits == 0) {
            RemoveAt(i);
          } else {
            ++i;
          }
        }
      }
      return this;
    }

    /// <summary>
    /// True as soon as a chunk offset present in both bitmaps shares a set bit; false when either
    /// bitmap is empty or no shared chunk overlaps.
    /// </summary>
    internal bool MatchesAny(SparseBitmap value) {
      int myIdx = 0;
      int valIdx = 0;
      while (myIdx < _chunkCount && valIdx < value._chunkCount) {
        int myStart = _bitChunks[myIdx].ChunkOffset;
        int valStart = value._bitChunks[valIdx].ChunkOffset;
        if (myStart < valStart) {
          // Our chunks unmatched by value are respected: do nothing here
          ++myIdx;
        } else if (myStart > valStart) {
          ++valIdx;
        } else if ((_bitChunks[myIdx].Bits & value._bitChunks[valIdx].Bits) != 0) {
          return true;
        } else {
          ++myIdx;
          ++valIdx;
        }
      }
      return false;
    }

    /// <summary>
    /// True when every bit set in value is also set here, so value is a subset; an empty value
    /// always matches. Example: this {0: 0b111} and value {0: 0b101} give 0b111 &amp; 0b101 ==
    /// 0b101, a match.
    /// </summary>
    internal bool MatchesAll(SparseBitmap value) {
      int myIdx = 0;
      int valIdx = 0;
      while (myIdx < _chunkCount && valIdx < value._chunkCount) {
        int myStart = _bitChunks[myIdx].ChunkOffset;
        int valStart = value._bitChunks[valIdx].ChunkOffset;
        if (myStart < valStart) {
          ++myIdx;
        } else if (myStart > valStart) {
          // A chunk of value that has no elements is not a failure to match
          if (value._bitChunks[valIdx].Bits != 0) {
            return false;
          }
          ++valIdx;
        } else {
          int resultBits = _bitChunks[myIdx].Bits;
          int maskBits = value._bitChunks[valIdx].Bits;
          // Masking our word with value's and comparing the result to value's word reveals any of
          // value's bits missing here.
          if ((resultBits & maskBits) != maskBits) {
            return false;
          }
          ++myIdx;
          ++valIdx;
        }
      }
      // Handle finishing valIdx first -- this is true if there were fewer bits in our own set
      while (valIdx < value._chunkCount) {
        // A chunk of value that has no elements is not a failure to match
        if (value._bitChunks[valIdx].Bits != 0) {
          return false;
        }
        ++valIdx;
      }
      // MatchesAll means exactly the target set was found anywhere else there isn't a match
      return true;
    }

    /// <summary>
    /// True when, within the bits set in mask, this bitmap and value agree exactly; bits outside
    /// mask are ignored. Two cursors start before any offset and advance lazily to each non-empty
    /// mask chunk, consuming chunks at or before it; when the next chunk lies beyond, its bits
    /// count as zero. Example: mask {0: 0b1100}, this {0: 0b0100} and value {0: 0b0110} compare
    /// 0b0100 with 0b0100 and match.
    /// </summary>
    internal bool MatchesAllUnderMask(SparseBitmap mask, SparseBitmap value) {
      int myIdx = 0;
      int valIdx = 0;
      int myStart = -1;
      int valStart = -1;
      for (int maskIdx = 0; maskIdx < mask._chunkCount; maskIdx++) {
        int maskBits = mask._bitChunks[maskIdx].Bits;
        if (maskBits == 0) {
          continue;    // Skip empty chunks
        }
        int maskStart = mask._bitChunks[maskIdx].ChunkOffset;
        int valueBits = 0;
        int resultBits = 0;

        while (valStart < maskStart) {
          if (valIdx < value._chunkCount) {
            valStart = value._bitChunks[valIdx].ChunkOffset;
            // A chunk past the mask chunk is not consumed, so a later mask chunk at its offset can
            // still read it.
            if (valStart > maskStart) {
              valStart = maskStart;
              valueBits = 0;
            } else {
              valueBits = value._bitChunks[valIdx++].Bits;
            }
          } else {
            valStart = maskStart;
            valueBits = 0;
          }
        }
        while (myStart < maskStart) {
          if (myIdx < _chunkCount) {
            myStart = _bitChunks[myIdx].ChunkOffset;
            if (myStart > maskStart) {
              myStart = maskStart;
              resultBits = 0;
            } else {
              resultBits = _bitChunks[myIdx++].Bits;
            }
          } else {
            myStart = maskStart;
            resultBits = 0;
          }
        }
        // Only mask positions are compared, so differing bits elsewhere in the chunk do not fail
        // the match.
        if ((resultBits & maskBits) != (valueBits & maskBits)) {
          return false;
        }
      }
      return true;
    }

    internal void WriteTo(Stream stream) {
      // Writes only the live chunks, in offset order, through ConversionHelpers; the spare array
      // slots are never written.
      for (int ii = 0; ii < _chunkCount; ++ii) {
        ConversionHelpers.Write(stream, ref _bitChunks[ii]);
      }
    }

    internal async Task WriteToAsync(Stream stream, CancellationToken cancellationToken = default) {
      for (int ii=0; ii < _chunkCount; ++ii) {
        await ConversionHelpers.WriteAsync(stream, _bitChunks[ii], cancellationToken);
      }
    }

    /// <summary>
    /// Appends without checking order, so callers only add chunks whose offset exceeds the last
    /// live one.
    /// </summary>
    private void Add(OffsetValuePair pair) {
      // Always ensure sufficient capacity before modifications
      if (_chunkCount == _bitChunks.Length) {
        EnsureCapacity(_chunkCount + 1);
      }
      _bitChunks[_chunkCount++] = pair;
    }

    /// <summary>
    /// Shifts the tail right by one slot to open index; index may equal _chunkCount, which appends.
    /// </summary>
    private void Insert(int index, OffsetValuePair pair) {
      // Always ensure sufficient capacity before modifications
      if (_chunkCount == _bitChunks.Length) {
        EnsureCapacity(_chunkCount + 1);
      }
      if (index < _chunkCount) {
        System.Array.Copy(_bitChunks, index, _bitChunks, index + 1, _chunkCount - index);
      }
      _bitChunks[index] = pair;
      _chunkCount++;
    }

    /// <summary>
    /// Shifts later chunks left over the removed one and resets the freed last slot to default.
    /// </summary>
    private void RemoveAt(int index) {
      if (index >= _chunkCount) {
        throw new ArgumentOutOfRangeException(nameof(index), index, "Index to Remove doesn't exist");
      }
      _chunkCount--;
      if (index < _chunkCount) {
        System.Array.Copy(_bitChunks, index + 1, _bitChunks, index, _chunkCount - index);
      }
      _bitChunks[_chunkCount] = default(OffsetValuePair);
    }

    /// <summary>
    /// Removes countToRemove chunks starting at index, shifting the tail down and clearing the
    /// freed slots; a count of zero removes nothing.
    /// </summary>
    private void RemoveRange(int index, int countToRemove) {
      if (index < 0) {
        throw new ArgumentOutOfRangeException(nameof(index), index, "Starting index to remove must be non-negative");
      }
      if (countToRemove < 0) {
        throw new ArgumentOutOfRangeException("count", index, "Count to remove must be non-negative");
      }
      if (_chunkCount - index < countToRemove) {
        throw new ArgumentOutOfRangeException("count", index, "Count to remove cannot be greater than the number of available elements.");
      }
      if (countToRemove > 0) {
        _chunkCount -= countToRemove;
        if (index < _chunkCount) {
          System.Array.Copy(_bitChunks, index + countToRemove, _bitChunks, index, _chunkCount - index);
        }
        System.Array.Clear(_bitChunks, _chunkCount, countToRemove);
      }
    }

    private void EnsureCapacity(int min) {
      if (_bitChunks.Length < min) {
        // Doubles the array, starting from four when it is empty; a length-1 array therefore grows
        // to 2, then 4 and 8, unless min is larger.
        int newCapacity = _bitChunks.Length == 0 ? 4 : _bitChunks.Length * 2;
        if (newCapacity < min) {
          newCapacity = min;
        }
        Capacity = newCapacity;
      }
    }

    private int Capacity {
      get {
        return _bitChunks.Length;
      }
      set {
        if (value != _bitChunks.Length) {
          // Refuses a capacity that would drop live chunks; otherwise it copies the live prefix
          // into a fresh array.
          if (value < _chunkCount) {
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Attempted to set {nameof(SparseBitmap)}.{nameof(Capacity)} to a value smaller than the current number of elements");
          }
          if (value > 0) {
            var newChunks = new OffsetValuePair[value];
            if (_chunkCount > 0) {
              System.Array.Copy(_bitChunks, 0, newChunks, 0, _chunkCount);
            }
            _bitChunks = newChunks;
          } else {
            _bitChunks = new OffsetValuePair[0];
          }
        }
      }
    }

    /// <summary>
    /// Binary search over live chunk offsets for the chunk holding bitIndex; on a miss it returns
    /// the bitwise complement of the insertion point, which is always negative. Example: with
    /// chunks at 0 and 64, bit 40 searches for offset 32, ends with low 1 and returns ~1 (-2).
    /// </summary>
    private int FindChunkIndexFor(int bitIndex) {
      int baseOffset = OffsetValuePair.GetChunkOffset(bitIndex);
      int low = 0;
      int high = _chunkCount - 1;
      while (low <= high) {
        int mid = low + ((high - low) >> 1);
        int comparison = _bitChunks[mid].ChunkOffset - baseOffset;
        if (comparison == 0) {
          return mid;
        }
        if (comparison < 0) {
          low = mid + 1;
        } else {
          high = mid - 1;
        }
      }

      return ~low;
    }

    internal byte[] ToByteArray() {
      // Eight bytes per live chunk, offset then bits, the layout the byte-array constructor reads
      // back; that constructor derives BitLength from the last chunk, so the original length is
      // not kept.
      var result = new byte[_chunkCount * Marshal.SizeOf(typeof(OffsetValuePair))];
      var writer = new System.IO.BinaryWriter(new System.IO.MemoryStream(result));

      for (int i = 0; i < _chunkCount; ++i) {
        // Because we are converting to a .NET serialized class, we don't have to convert endianness
        writer.Write(_bitChunks[i].ChunkOffset);
        writer.Write(_bitChunks[i].Bits);
      }
      // Flushing before returning makes sure the writer has pushed every value into result.
      writer.Flush();
      return result;
    }

    /// <summary>
    /// Compares live chunks offset by offset; BitLength and spare capacity play no part, so bitmaps
    /// with different logical lengths but the same chunks are equal.
    /// </summary>
    public override bool Equals(object obj) {
      var other = obj as SparseBitmap;
      if (other == null) {
        return false;
      }
      if (_chunkCount != other._chunkCount) {
        return false;
      }
      for (int i = 0; i < _chunkCount;++i) {
        if (_bitChunks[i].ChunkOffset != other._bitChunks[i].ChunkOffset) {
          return false;
        }
        if (_bitChunks[i].Bits != other._bitChunks[i].Bits) {
          return false;
        }
      }
      return true;
    }

    public override int GetHashCode() {
      // Default varies too much and causes lots of memory issues,
      // use a lighly weighted hash function
      int result = 0;
      int count = _chunkCount;
      if (count == 0) {
        return 0;
      }
      // Equal bitmaps have identical chunks, so they hash alike; bitmaps that differ only past the
      // sampled chunks collide.
      if (count > 6 * 4) {
        count = 6 * 4;  // Sample the first 24 chunks at most
      }
      for (int i = 0; i < count; ++i) {
        // Shifting before each XOR makes the chunk order affect the hash.
        result <<= 1;
        result ^= _bitChunks[i].Bits;
        result ^= _bitChunks[i].ChunkOffset;
      }

      return result;
    }
  }
}
