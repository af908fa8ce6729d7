using System.Runtime.InteropServices;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    /// 16 bytes of collection parameters: a query spec names the slots of its hash filter,
    /// expression and merge operations, a property spec the slots of its hashed properties
    /// (0xFFFF = none).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct BlobValueCollectionParameters
    {
        [FieldOffset(0)] public QuerySpecParameters QuerySpecParams;
        [FieldOffset(0)] public PropSpecParameters PropSpecParams;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct QuerySpecParameters
    {
        public ushort HashtableFilter;
        public ushort ExpressionQuery;
        public ushort MergeOperations;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PropSpecParameters
    {
        public HashedPropertySlotsBuffer HashedPropertySlots;
    }

    /// <summary>
    /// Eight ushort slots, written through a pointer to the first one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct HashedPropertySlotsBuffer
    {
        public ushort FixedElementField;
    }
}
