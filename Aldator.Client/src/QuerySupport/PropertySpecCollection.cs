using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Aldator.Client.Net;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// Each object has a property spec that encodes index metadata.  This is the index metadata for a single
    /// object.  The property spec can contain indexes for several different objects throughout the type tree,
    /// and the user API for indexes takes this into account.  However, the API is also designed in such a way
    /// as to encourage use of IndexValueCollection only for non-nulls, so that there's an explicit distinguishing
    /// mechanism between what indexes do or do not make sense for a given object.
    /// </summary>
    internal class PropertySpecCollection : TypedIndexCollection, IStreamable
    {
        internal static TypedIndexValue _tagsNotPresentIndexValue = new TagsNotPresentIndexValue();

        private class TagsNotPresentIndexValue : RefTypeIndexValue<SparseBitmap>
        {
            public TagsNotPresentIndexValue() : base(null) { }

            public override BlobValueTypeCode TypeCode
            {
                get { return BlobValueTypeCode.SPARSEBITMAP_TC; }
            }

            private protected override int LengthOfBlobValue
            {
                // note that we specifically do not include the 4 byte length of the reserved header at the head of the bitmap, nor do we include the 20 byte index header.
                // those can be interpretted as valuable information, which they are not when we're emitting a 'no-tags' message to the system.
                get { return -BlobValueHeader.Size; }
            }

            private protected override byte[] GetUncachedBytes()
            {
                return null;
            }

            public override void WriteTo(Stream stream)
            {
                // this function is NOP when there's no tags.  We rely on internals to simply give us the lengths and checksums for 'no tags'.
            }

            public override Task WriteToAsync(Stream stream, CancellationToken cancellationToken = new CancellationToken())
            {
                // this function is NOP when there's no tags.  We rely on internals to simply give us the lengths and checksums for 'no tags'.
                return Task.CompletedTask;
            }

        }

        internal const int ReservedSlotsCount = 1;

        internal const int ReservedTagsSlot = 0;

        private protected override unsafe void SetParameters(ref BlobValueCollectionParameters parameters, IEnumerable<IndexValueHolder> holders)
        {
            fixed (ushort* pHashedPropertySlots = &parameters.PropSpecParams.HashedPropertySlots.FixedElementField)
            {
                for (int i = 0; i < 8; i++)
                {
                    pHashedPropertySlots[i] = 0xFFFF;
                }

                int j = 0;
                foreach (var holder in holders.Where(h => h.Attributes.HasFlag(IndexValueAttributes.IsHashed)))
                {
                    pHashedPropertySlots[j++] = (ushort)holder.IndexCollectionIndex;
                }
            }
        }

        public static async Task<IStreamable> CreatePropertySpecAsync<TValue>(TagDictionary tagDictionary, TValue value, IEnumerable<string> tags)
        {
            var type = value?.GetType();
            IndexedPropertiesManager indexedPropertiesManager = type != null ? IndexedPropertiesManager.GetManager(type) : NopIndexedPropertiesManager.Instance;
            PropertySpecCollection propSpec = indexedPropertiesManager.GetIndexedProperties(value);
            if (tags != null)
            {
                TypedIndexValue bitsValue = TypedIndexValue.Create(await tagDictionary.GetBitsCorrespondingToAsync(tags));
                if (propSpec == null)
                {
                    propSpec = new PropertySpecCollection();
                }
                propSpec[0] = bitsValue;

                propSpec.SetAttributes(0, IndexValueAttributes.IsObjectTags);
            }
            return propSpec;
        }

        public static IStreamable CreatePropertySpec<TValue>(TagDictionary tagDictionary, TValue value, IEnumerable<string> tags)
        {
            var type = value?.GetType();
            IndexedPropertiesManager indexedPropertiesManager = type != null ? IndexedPropertiesManager.GetManager(type) : NopIndexedPropertiesManager.Instance;
            PropertySpecCollection propSpec = indexedPropertiesManager.GetIndexedProperties(value);

            if (tags != null)
            {
                TypedIndexValue bitsValue = TypedIndexValue.Create(tagDictionary.GetBitsCorrespondingTo(tags));
                if (propSpec == null)
                {
                    propSpec = new PropertySpecCollection();
                }
                propSpec[0] = bitsValue;

                propSpec.SetAttributes(0, IndexValueAttributes.IsObjectTags);
            }

            return propSpec;
        }

        internal static string GetPropSpecDescription(int propSpecIndex)
        {
            if (propSpecIndex == 0)
            {
                return "0<Tags>";
            }
            throw new System.ArgumentOutOfRangeException("propSpecIndex");
        }

        public PropertySpecCollection()
        {
            int idx = base.Add(_tagsNotPresentIndexValue);
            this.SetAttributes(idx, IndexValueAttributes.ReservedForServerMergedTags);
        }
    }
}
