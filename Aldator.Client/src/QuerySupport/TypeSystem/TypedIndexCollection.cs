using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aldator.Client.Net;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// Slot-indexed collection of index values (a property spec or a query spec). Written as a
    /// <see cref="BlobValueCollectionHeader"/> (BlockSize = total bytes, ValueCount, parameters),
    /// then per slot a little-endian int byte count (0 = empty slot) followed by that many bytes:
    /// the value's <see cref="BlobValueHeader"/> and payload.
    /// </summary>
    internal abstract class TypedIndexCollection : IStreamable
    {
        private readonly List<IndexValueHolder> _holders = new List<IndexValueHolder>();

        public int Add(TypedIndexValue value)
        {
            int index = _holders.Count;
            this[index] = value;
            return index;
        }

        public TypedIndexValue this[int index]
        {
            get => _holders[index].Value;
            set
            {
                while (_holders.Count <= index)
                {
                    _holders.Add(new IndexValueHolder(_holders.Count));
                }
                _holders[index].Value = value;
            }
        }

        public void SetAttributes(int index, IndexValueAttributes attributes)
        {
            _holders[index].Attributes = attributes;
        }

        private protected abstract void SetParameters(ref BlobValueCollectionParameters parameters, IEnumerable<IndexValueHolder> holders);

        public int Length => BlobValueCollectionHeader.Size + _holders.Sum(h => sizeof(int) + (h.Value?.Length ?? 0));

        public void WriteTo(Stream stream)
        {
            var header = new BlobValueCollectionHeader { BlockSize = (uint)Length, ValueCount = (ushort)_holders.Count };
            SetParameters(ref header.Parameters, _holders);
            stream.Write(ref header);
            foreach (var holder in _holders)
            {
                stream.Write(holder.Value?.Length ?? 0);
                holder.Value?.WriteTo(stream);
            }
        }

        public async Task WriteToAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            using (var buffer = new MemoryStream(Length))
            {
                WriteTo(buffer);
                await stream.WriteAsync(buffer.GetBuffer(), 0, (int)buffer.Length, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
