namespace Aldator.Client
{
    /// <summary>
    /// For internal use only.
    /// Used in ServerStore.CacheLow.cs for readability
    /// </summary>
    public enum InProcCacheResult : byte
    {
        /// <summary>
        /// Cache hit.
        /// </summary>
        CheckedHit,

        /// <summary>
        /// Cache hit, coherency check skipped.
        /// </summary>
        UncheckedHit,

        /// <summary>
        /// Cache miss.
        /// </summary>
        Miss,
        Updated,
        Removed,
        NotUsed
    }
}
