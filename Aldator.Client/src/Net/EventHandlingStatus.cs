namespace Aldator.Client.Net
{
    /// <summary>
    /// Whether a registration's events are being handled on the current gateways.
    /// </summary>
    enum EventHandlingStatus
    {
        NotHandling,
        Started
    }
}
