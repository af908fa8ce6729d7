using System;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Describes the policy for a new object. The policy determines factors such as how long the object should remain
    /// in memory and how long the object should be cached if it is not accessed on grid nodes.
    /// </summary>
    public class NewObjectPolicy
    {
        /// <summary>
        /// Gets or sets the expiration type of the object. The <see cref="ExpirationType"/> determines how the object will be kept
        /// in memory. The default policy is right for most use cases. The <see cref="ExpirationType.Absolute"/> policy should only
        /// be used with care because it will destroy objects whether or not they are being used. Absolute policies are useful for
        /// use cases like key caching.
        /// </summary>
        /// <value>The type of the expiration.</value>
        public ExpirationType ExpirationType { get; init; } = ExpirationType.Sliding;

        /// <summary>
        /// Gets or sets the expiration of objects on grid nodes. The value of this property will determine how long an object
        /// will stay in memory, depending on the value of the <see cref="ExpirationType">expiration type</see>.
        /// </summary>
        /// <value>The expiration.</value>
        public TimeSpan Expiration { get; init; } = TimeSpan.Zero;
    }
}
