namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Marks the start of each wire structure. The four bytes read as ASCII on the wire
    /// (little-endian): "HDR ", "HEXT" and "HINV".
    /// </summary>
    enum MessageHeaderCode : uint
    {
        MessageHeader = 0x20524448,
        ExtendedHeader = 0x54584548,
        InvokeContext = 0x564E4948
    }
}
