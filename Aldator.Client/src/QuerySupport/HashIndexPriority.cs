namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// Priority for giving an indexed property one of the server's hash tables; higher values are
    /// served first.
    /// </summary>
    public enum HashIndexPriority
    {
        None = 0,
        Normal = 1,
        High = 2,
        Highest = 3
    }
}
