/*
 * Converts a string key plus byte payload to and from a little-endian binary frame: a fixed 16-bit
 * check code, a version byte, a zero flags byte, 32-bit key and payload lengths, then the UTF-8
 * key bytes and the payload bytes. ToBytes writes version 2, and ParseSmiRequestPayload accepts
 * any version up to 2 and rejects frames whose lengths disagree with the bytes present.
 */
namespace Aldator.Modules.Common;

/// <summary>
/// A payload accompanies a request made to a module.
/// The module itself typically parses the payload in support of the request.
/// If not defined in context (wherever the request is made) it is treated as an opaque byte array.
/// </summary>
public class SmiRequestPayload
{
    public required string StringKey { get; set; }
    public required byte[] Payload { get; set; }

    public static SmiRequestPayload ParseSmiRequestPayload(byte[] bytes)
    {
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));
        // 12 is the fixed header size: 2 check-code bytes, version, flags and two 4-byte lengths;
        // an empty key with an empty payload is exactly 12 bytes.
        if (bytes.Length < 12)
            throw new ArgumentException("Invalid byte array length.", nameof(bytes));

        var reader = new BinaryReader(new MemoryStream(bytes));

        if (reader.ReadInt16() != 6946)
            throw new System.Net.ProtocolViolationException("Invalid check code in SmiRequestPayload.");
        var ver = reader.ReadByte();
        // Versions 0 and 1 pass as well; a byte cannot be negative.
        if (ver > 2)
            throw new NotSupportedException($"Unsupported SmiRequestPayload version: {ver}.");
        if (reader.ReadByte() != 0)
            throw new System.Net.ProtocolViolationException("Invalid flags value in SmiRequestPayload");
        var stringKeyLen = reader.ReadInt32();
        if (stringKeyLen < 0)
            throw new ArgumentException("Invalid string key length.", nameof(bytes));
        var payloadLen = reader.ReadInt32();
        // ReadBytes returns fewer bytes than requested when the array ends early, so the
        // comparison below detects a truncated key.
        var stringKeyBytes = reader.ReadBytes(stringKeyLen);
        if (stringKeyLen != stringKeyBytes.Length)
            throw new ArgumentException("Byte array length does not match specified string key length.", nameof(bytes));
        var stringKey = System.Text.Encoding.UTF8.GetString(stringKeyBytes);
        byte[]? payload;
        // A length of -1 encodes a null payload; any lower value is rejected below.
        if (payloadLen == -1)
        {
            payload = null;
        }
        else
        {
            if (payloadLen < -1)
                throw new ArgumentException("Invalid payload length.", nameof(bytes));
            payload = reader.ReadBytes(payloadLen);
            if (payloadLen != payload.Length)
                throw new ArgumentException("Byte array length does not match specified payload length.", nameof(bytes));
        }
        // A -1 length field gives a null Payload here; the null-forgiving operator lets it into
        // the non-nullable property.
        return new SmiRequestPayload()
        {
            StringKey = stringKey,
            Payload = payload!,
        };
    }

    public byte[] ToBytes()
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((short)6946);
            writer.Write((byte)2);
            writer.Write((byte)0); // Flags.
            var keyBytes = System.Text.Encoding.UTF8.GetBytes(StringKey);
            writer.Write(keyBytes.Length);
            // Both lengths precede the key, matching the parser's read order. Example: key "ab"
            // and payload {1,2,3} give 12 + 2 + 3 = 17 bytes.
            writer.Write(Payload == null ? -1 : Payload.Length);
            writer.Write(keyBytes);
            // An empty payload writes length 0 and no bytes; parsing then reads zero bytes and
            // returns an empty array.
            if (Payload != null && Payload.Length > 0)
            {
                writer.Write(Payload);
            }

            return stream.ToArray();
        }
    }
}
