namespace Aldator.Client
{
    /// <summary>
    /// Backing store mode. 
    /// </summary>
    public enum BackingStoreMode : byte
    {
        /// <summary>
        /// No support for backing stores.
        /// </summary>
        None = 0,

        /// <summary>
        /// In this mode, the grid methods <see cref="Grid.GetWithRefreshAhead"/>,
        /// <see cref="Grid.GetOrAddWithRefreshAhead"/>, <see cref="Grid.TryGetWithRefreshAhead"/>, and
        /// <see cref="Grid.TryGetOrAddWithRefreshAhead"/> will cause a configured callback on the
        /// associated local objects in the backing store bucket. Refresh ahead requests use a flag
        /// bit which tells the server whether to evaluate access statistics associated with the object.
        /// Setting this flag bit will result in reducing statistics rewards such as a reduced lifetime
        /// extension if using <see cref="SlidingExpiration"/>.
        /// </summary>
        RefreshAhead = 1,

        /// <summary>
        /// In this mode, the grid methods <see cref="Grid.PutWithWriteBehind"/> and
        /// <see cref="Grid.PutWithWriteBehindAsync"/> will cause a configured callback on the
        /// associated local objects in the backing store bucket.
        /// </summary>
        WriteBehind = 2,
    }
}
