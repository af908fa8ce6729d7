namespace Aldator.Client
{
    /// <summary>
    /// Preemption Priority.  This may be specified with each object as it is added to the cache.  
    /// </summary>
    public enum PreemptionPriority : byte
    {
        /// <summary>
        /// This is the highest level reserved for special use. An object with this priority
        /// will never be removed from a working set.  Use it with care, since other data can't
        /// be added to the working set once all space has been consumed by objects with this
        /// priority.  
        /// </summary>
        NotRemovable = 0,

        /// <summary>
        /// This is the norm.  It is the best choice, unless you have a very compelling reason.
        /// </summary>
        Normal = 1,
    }
}
