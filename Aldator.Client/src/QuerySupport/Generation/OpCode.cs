namespace Aldator.Client.QuerySupport.Generation
{
    /// <summary>
    /// Query expression byte codes, written prefix-first: Compare and StringContains take a
    /// comparison byte and two 16-bit slot operands, Not one expression, And/Or/Equals two,
    /// HasAnyTag/HasAllTags a property slot and a tags slot, HasTags a property, mask and tags slot.
    /// </summary>
    internal enum OpCode : byte
    {
        Compare = 1,
        StringContains = 2,
        Not = 3,
        And = 4,
        Or = 5,
        Equals = 6,
        HasAnyTag = 7,
        HasAllTags = 8,
        HasTags = 9
    }
}
