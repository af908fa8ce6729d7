/*
 * Reads ObjectKeys packed back to back in a byte array, optionally preceded by an 8-byte header
 * holding a reserved word and a key count. The collection checks the array length against the
 * count once, at construction. After that it builds each key on demand from its offset, keeping
 * the array rather than copying it. Enumeration and indexing share one offset rule: header size
 * plus index times ObjectKey.Size. KeyListHeader reads and writes that header with BitConverter in
 * the machine's byte order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Aldator.Client.Net
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct KeyListHeader
    {
        public static readonly int Size = Marshal.SizeOf(typeof(KeyListHeader));
        public uint Reserved;
        public uint KeyCount;
        public static KeyListHeader Deserialize(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");

            // 8 is the size of two uint fields under Pack = 1, the same value as Size.
            if (bytes.Length < 8)   // sizeof KeyListHeader
                throw new ArgumentException("buffer too small");

            KeyListHeader header;
            header.Reserved = BitConverter.ToUInt32(bytes, 0);
            header.KeyCount = BitConverter.ToUInt32(bytes, 4);

            return header;
        }

        public KeyListHeader(uint keyCount)
        {
            Reserved = 0;
            KeyCount = keyCount;
        }

        public byte[] Serialize()
        {
            byte[] header = new byte[Size];
            // This overload copies 4 bytes, putting Reserved in bytes 0–3; KeyCount then fills
            // bytes 4–7.
            Array.Copy(BitConverter.GetBytes(this.Reserved), header, 4);
            Array.Copy(BitConverter.GetBytes(this.KeyCount), 0, header, 4, 4);

            return header;
        }
    }

    // read-only collection of ObjectKeys
    class ObjectKeyCollection : IReadOnlyList<ObjectKey>
    {
        private byte[] _keyListBytes;
        private bool _hasHeader;

        public int Count { get; }
        /// <summary>
        /// One shared, headerless instance with zero keys.
        /// </summary>
        public static readonly ObjectKeyCollection Empty = new ObjectKeyCollection(new byte[0], false);

        public ObjectKeyCollection(byte[] keyListBytes, bool hasHeader)
        {
            _keyListBytes = keyListBytes;
            _hasHeader = hasHeader;
            if (hasHeader)
            {
                KeyListHeader keyListHeader = KeyListHeader.Deserialize(keyListBytes);
                Count = (int)keyListHeader.KeyCount;
                // validate sizes
                int expectedLength = KeyListHeader.Size + Count * ObjectKey.Size;
                if (keyListBytes.Length != expectedLength)
                {
                    throw new ArgumentException(
                        String.Format("Array containing key list and header has invalid length. Expected: {0}, actual: {1}",
                                      expectedLength, keyListBytes.Length), "keyListBytes");
                }
            }
            else
            {
                // Without a header the count is inferred, so the length must be a whole multiple
                // of the key size; a zero-length array gives Count 0.
                if (keyListBytes.Length % ObjectKey.Size != 0)
                {
                    throw new ArgumentException(
                        String.Format("Array containing key list has invalid length: {0}",
                                      keyListBytes.Length), "keyListBytes");
                }
                Count = keyListBytes.Length / ObjectKey.Size;
            }
        }


    #region IEnumerable and IEnumerable<ObjectKeys> implmentation
        public IEnumerator<ObjectKey> GetEnumerator()
        {
            // Lazy iteration: each key is built only when reached, starting just past the header
            // if there is one.
            int position = _hasHeader ? KeyListHeader.Size : 0;
            for(int i = 0;i < this.Count; i++)
            {
                yield return new ObjectKey(_keyListBytes, position, ObjectKey.Size);
                position += ObjectKey.Size;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    #endregion

    #region IReadOnlyList<ObjectKey> implementation

        public ObjectKey this[int index]
        {
            get
            {
                // Both bounds are checked before computing an offset, so an invalid index never
                // reads outside the keys.
                if (index >= Count)
                    throw new ArgumentOutOfRangeException("index", "index is greater than or equal to Count");
                
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index", "index is less than 0");
                
                // For example, index 2 with a header starts at 8 + 2 * ObjectKey.Size.
                int position = index * ObjectKey.Size;
                if (_hasHeader)
                    position += KeyListHeader.Size;
                
                return new ObjectKey(_keyListBytes, position, ObjectKey.Size);
            }
        }

    #endregion
    }
}
