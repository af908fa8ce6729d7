namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Content of a data block announced by an <see cref="ExtendedDataHeader"/>.
    /// </summary>
    enum BlockType : uint
    {
        Null = 0,
        Properties = 1,     // index properties (property spec) of the object
        KeyString = 2,      // encoded string form of the key
        Dependencies = 3    // 40-byte keys of the dependencies beyond the first two
    }
}
