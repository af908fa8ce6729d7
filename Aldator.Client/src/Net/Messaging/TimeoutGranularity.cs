namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Unit of <see cref="SydavanObjMetadata.Timeout"/>.
    /// </summary>
    enum TimeoutGranularity : byte
    {
        Seconds = 0
    }
}
