namespace Aldator.Client
{
    /// <summary>
    /// Timeout type associated with the object policy.
    /// </summary>
    public enum TimeoutType : byte
    {
        /// <summary>
        /// Sliding timeout - object timeout is reset on Grid.Get.
        /// </summary>
        Sliding = 0,

        /// <summary>
        /// Absolute timeout - set at insertion and not reset on access.
        /// </summary>
        Absolute = 1,

        /// <summary>
        /// Timeout is reset only when an update occurs
        /// </summary>
        ResetOnUpdate = 2
    }
}
