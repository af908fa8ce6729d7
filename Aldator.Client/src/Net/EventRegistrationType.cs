namespace Aldator.Client.Net
{
    /// <summary>
    /// What an event registration listens to: the events of one cache or of one invocation grid.
    /// </summary>
    enum EventRegistrationType
    {
        AppID,
        InvocationGrid
    }
}
