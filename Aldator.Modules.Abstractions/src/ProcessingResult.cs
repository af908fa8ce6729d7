namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Refers to the result that the Aldator module execution framework should take when manipulating
    /// a logical data object and then completing the invocation of an "eval"-style method.
    /// </summary>
    public enum ProcessingResult
    {
        /// <summary>
        /// The method will be applied to the object and the cached object will be updated with the
        /// new state.
        /// </summary>
        DoUpdate,

        /// <summary>
        /// The method is read-only and will access the object, but no processing needs to be done
        /// after the method is finished.
        /// </summary>
        NoUpdate,

        /// <summary>
        /// The method will be applied to the object and the object will be removed.
        /// </summary>
        Remove
    }
}
