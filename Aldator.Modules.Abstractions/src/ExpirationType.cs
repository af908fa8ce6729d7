namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// The type of expiration policy for new objects.
    /// </summary>
    public enum ExpirationType
    {
        /// <summary>
        /// The object will be destroyed after a specified amount of time from the time it is created.
        /// </summary>
        Absolute,

        /// <summary>
        /// The object will be destroyed after a specified amount of time passes without it being accessed.
        /// </summary>
        Sliding
    }
}
