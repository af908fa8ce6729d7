namespace Aldator.Connectors.Common.MessageRecording
{
    /// <summary>
    /// Specifies the life-cycle state of a message recording; the payload flags combine with a state.
    /// </summary>
    [Flags]
    public enum MessageRecordingStatus
    {
        Unknown = 0,
        Unused = 1,
        Preparing = 2,
        Starting = 4,
        Started = 8,
        Stopped = 16,
        Completed = 32,
        Cancelled = 64,
        Deleted = 128,
        PayloadDataAvailable = 256,
        Persisting = 512,
        Persisted = 1024,
        Staging = 2048,
        Staged = 4096
    }
}
