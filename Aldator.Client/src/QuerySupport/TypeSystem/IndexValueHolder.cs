namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// One slot of a <see cref="TypedIndexCollection"/>: its value (null = empty slot), role and index.
    /// </summary>
    internal class IndexValueHolder
    {
        public IndexValueHolder(int indexCollectionIndex)
        {
            IndexCollectionIndex = indexCollectionIndex;
        }

        public TypedIndexValue Value { get; set; }

        public IndexValueAttributes Attributes { get; set; }

        public int IndexCollectionIndex { get; }
    }
}
