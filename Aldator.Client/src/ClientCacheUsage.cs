namespace Aldator.Client
{
    /// <summary>
    /// Client cache usage. 
    /// </summary>
    public enum ClientCacheUsage : byte
    {
        /// <summary>
        /// <para>When returning a cached object, the cached object reference itself is returned.
        /// </para>
        /// <para>If coherency checking is enabled, coherency checks are periodically made based on the
        /// coherency interval from the server which at any time can be changed using
        /// <see cref="CoherencyIntervalSeconds"/>.</para>
        /// <para>When just using <see cref="GridCacheRetentionPolicyMode.Enabled"/> without coherency the Client
        /// cache usage setting has no effect.</para>
        /// </summary>
        ReturnCachedReference = 0,

        /// <summary>
        /// <para>When returning a cached object, a deep copy of the cached object is returned.</para>
        /// <para>If coherency checking is enabled, coherency checks are periodically made based on the
        /// coherency interval from the server which at any time can be changed using
        /// <see cref="CoherencyIntervalSeconds"/>.</para>
        /// <para>When just using <see cref="GridCacheRetentionPolicyMode.Enabled"/> without coherency the Client
        /// cache usage setting has no effect.</para>
        /// </summary>
        ReturnDeepCopy = 1,

        /// <summary>
        /// <para>When returning a cached object, the cached object reference itself is returned.</para>
        /// <para>This setting overrides the coherency interval of the server with
        /// <see cref="ClientCoherencyIntervalSeconds"/>.</para>
        /// <para>When just using <see cref="GridCacheRetentionPolicyMode.Enabled"/> without coherency the Client
        /// cache usage setting has no effect.</para>
        /// </summary>
        OverrideCoherencyInterval = 2,

        /// <summary>
        /// <para>When returning a cached object, a deep copy of the cached object is returned.</para>
        /// <para>This setting overrides the coherency interval of the server with
        /// <see cref="ClientCoherencyIntervalSeconds"/>.</para>
        /// <para>When just using <see cref="GridCacheRetentionPolicyMode.Enabled"/> without coherency the Client
        /// cache usage setting has no effect.</para>
        /// </summary>
        OverrideCoherencyIntervalDeepCopy = 3
    }
}
