/*
 * Packs a list of messages into one byte array: an Int32 count, then each message as an Int32
 * length followed by its bytes (little-endian).
 */
namespace Aldator.Modules.Common;

public static class MessageList
{
    public static byte[] Pack(IList<byte[]> messages)
    {
        using (var ms = new MemoryStream())
        using (var bw = new BinaryWriter(ms))
        {
            bw.Write(messages.Count);
            foreach (byte[] message in messages)
            {
                bw.Write(message.Length);
                bw.Write(message);
            }
            return ms.ToArray();
        }
    }
}
