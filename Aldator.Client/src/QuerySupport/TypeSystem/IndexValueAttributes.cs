using System;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// Role of a slot in a property spec or query spec; sent through the collection parameters.
    /// </summary>
    [Flags]
    internal enum IndexValueAttributes
    {
        None = 0,
        IsHashed = 0x01,
        IsObjectTags = 0x02,
        ReservedForServerMergedTags = 0x04,
        IsHashFilter = 0x08,
        IsQueryExpression = 0x10
    }
}
