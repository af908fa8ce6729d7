namespace Aldator.Client.QuerySupport.Generation
{
    /// <summary>
    /// Low four bits of a comparison byte.
    /// </summary>
    internal enum ComparisonOperator : byte
    {
        Equal = 0,
        NotEqual = 1,
        LessThan = 2,
        LessOrEqual = 3,
        GreaterThan = 4,
        GreaterOrEqual = 5,
        CaseSensitive = 6
    }
}
