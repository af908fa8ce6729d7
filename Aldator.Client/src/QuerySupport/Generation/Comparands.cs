namespace Aldator.Client.QuerySupport.Generation
{
    /// <summary>
    /// High four bits of a comparison byte: where its two slot operands live (property spec of the
    /// object or query spec). The CompareTo forms are resolved on the client and never sent.
    /// </summary>
    internal enum Comparands : byte
    {
        PropertySpecWithQuerySpec = 0,
        PropertySpecWithPropertySpec = 1,
        QuerySpecWithPropertySpec = 2,
        CompareToWithQuerySpec = 3,
        QuerySpecWithCompareTo = 4
    }
}
