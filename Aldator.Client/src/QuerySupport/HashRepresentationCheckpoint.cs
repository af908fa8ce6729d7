namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// Any given representation of an entity may have up to MAX_HASHED_PROPERTY_INDEXES property slots in use by the implementing type.
    /// To ensure that the hash is resistant to duplicate hashing of the same types, we include a checkpoint between the class and
    /// property hashes that increments the starting point for property hashing. This means that the property hash for for undefined
    /// property in a subclass has no chance of collision with the same slot on a higher level class (the "higher level" class
    /// would never be queried for that slot).  Per implementation convention, checkpoints are actually the +1 of whatever the property
    /// slot number is for the .NET type at the front of the list (we don't want to check for -1 checkpoints at every top-level
    /// list element).
    /// Note that, while all checkpoints are allocated upfront, in the case of internal nodes without indexed properties , the
    /// checkpoints will never be used.
    /// </summary>
    internal class HashRepresentationCheckpoint
    {
        public int Position { get; private set; }

        public HashRepresentationCheckpoint(int position)
        {
            Position = position;
        }
    }
}
