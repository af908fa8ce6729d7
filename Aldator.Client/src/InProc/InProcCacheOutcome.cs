namespace Aldator.Client.InProc
{
    /// <summary>
    /// Outcome of a read's look-up in the client and network caches, as traced.
    /// </summary>
    internal enum InProcCacheOutcome
    {
        // The server confirmed the locally cached version.
        Hit,
        // The object came from the server.
        Miss,
        // The local copy was used without asking the server.
        WithinCoherencyInterval
    }
}
