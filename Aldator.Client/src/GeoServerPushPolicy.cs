namespace Aldator.Client
{
    /// <summary>
    /// Policy governing the ability of a Grid to receive asynchronous updates.  This includes:
    /// <dl>
    /// <dt>SetWithReplication()</dt>
    /// <dd>Explicitly copy a local object  to remote sites</dd>
    /// <dt>ReceiveStubs</dt>
    /// <dd>Automatically create stubs for local objects that have been updated or created remotely.</dd>
    /// <dt>LoadLocal</dt>
    /// <dd>Automatically load objects losst because a remote site performing a LoadWithReplication().</dd>
    /// </dl>
    /// </summary>
    public enum GeoServerPushPolicy : byte
    {
        /// <summary>
        /// No support for pushing model.  
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Allow replication.  This implies all of that allowed by the pushes, and:
        /// <dl>
        /// <dt>ReceiveStubs</dt>
        /// <dd>Automatically create stubs for local objects that have been updated or created remotely.</dd>
        /// <dt>LoadLocal</dt>
        /// <dd>Automatically load objects losst because a remote site performing a LoadWithReplication().</dd>
        /// </dl>
        /// </summary>
        AllowReplication = 1
    }
}
