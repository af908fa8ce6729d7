namespace Aldator.Client.QuerySupport.Generation
{
    /// <summary>
    /// Opens a hash filter clause: its terms must all match, or any one of them.
    /// </summary>
    internal enum MatchOptions : byte
    {
        MatchAll = 0,
        MatchAny = 1
    }
}
