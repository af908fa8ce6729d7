/*
 * Defines response status codes and a little-endian binary frame holding a status and optional
 * payload: a fixed 16-bit check code, a version byte, a zero flags byte, the status as a 32-bit
 * integer, a 32-bit payload length (-1 for null), then the payload bytes. ToBytes writes version
 * 2; the parser accepts versions up to 2, only status values declared in SmiResponseStatus, and
 * only payload lengths matching the bytes present.
 */
namespace Aldator.Modules.Common;

/// <summary>
/// Members are numbered 0 (Success) to 6 in declaration order, and these integers go into the
/// frame, so reordering changes how existing frames decode.
/// </summary>
public enum SmiResponseStatus
{
    Success,
    UnhandledExceptionInModuleCallback,
    OperationIdNotFound,
    CreateAborted,
    ObjectNotFound,
    ObjectAlreadyExists,
    CreationNotAllowed,
}

/// <summary>
/// A payload accompanies a response made to a module.
/// The module itself typically defines and wraps the payload in support of the response.
/// If not defined in context (wherever the response is retrieved) it is treated as an opaque byte array.
/// </summary>
public class SmiResponsePayload
{
    public SmiResponseStatus ResponseStatus { get; set; }
    public required byte[] Payload { get; set; }

    public static SmiResponsePayload ParseSmiResponsePayload(byte[] bytes)
    {
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));
        // 12 bytes is the header: check code 2, version 1, flags 1, status 4, length 4; a frame
        // with a null or empty payload is exactly 12 bytes.
        if (bytes.Length < 12)
            throw new ArgumentException("Invalid byte array length.", nameof(bytes));

        var reader = new BinaryReader(new MemoryStream(bytes));

        if (reader.ReadInt16() != 6517)
            throw new System.Net.ProtocolViolationException("Invalid check code in SmiResponsePayload.");
        var ver = reader.ReadByte();
        if (ver > 2)
            throw new NotSupportedException($"Unsupported SmiResponsePayload version: {ver}.");
        if (reader.ReadByte() != 0)
            throw new System.Net.ProtocolViolationException("Invalid flags value in SmiResponsePayload.");
        var result = reader.ReadInt32();
        // Rejects integers outside the declared members, for example 7 or -1.
        if (!Enum.IsDefined(typeof(SmiResponseStatus), result))
            throw new ArgumentException("Invalid operation result code.", nameof(bytes));
        var payloadLen = reader.ReadInt32();
        byte[]? payload;
        if (payloadLen == -1)
        {
            payload = null;
        }
        else
        {
            if (payloadLen < -1)
                throw new ArgumentException("Invalid payload length.", nameof(bytes));
            // A short read means the array ended before the declared payload length, which the
            // comparison below reports.
            payload = reader.ReadBytes(payloadLen);
            if (payloadLen != payload.Length)
                throw new ArgumentException("Byte array length does not match specified payload length.", nameof(bytes));
        }
        return new SmiResponsePayload()
        {
            ResponseStatus = (SmiResponseStatus)result,
            Payload = payload!,
        };
    }

    public byte[] ToBytes()
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((short)6517);
            writer.Write((byte)2);
            writer.Write((byte)0); // Flags.
            writer.Write((int)ResponseStatus);
            // Null is written as length -1 with no bytes, and the parser maps -1 back to null; an
            // empty array writes length 0 and round-trips as empty.
            if (Payload == null)
            {
                writer.Write(-1);
            }
            else
            {
                writer.Write(Payload.Length);
                writer.Write(Payload);
            }

            return stream.ToArray();
        }
    }
}
