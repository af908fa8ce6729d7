/*
 * Writes and reads a binary log-record format. Serialize emits a 12-byte header (version byte,
 * severity byte, 16-bit code, 32-bit seconds since the Unix epoch, 32-bit text length) followed by
 * the UTF-8 text. DeserializeMessages reads back consecutive records until its byte count reaches
 * the stream length. BinaryWriter and BinaryReader make every multi-byte field little-endian.
 * Reading is lazy: each record is yielded as soon as it is parsed, and a bad version, code or
 * length throws ProtocolViolationException partway through enumeration.
 */
using System.Collections.Generic;

namespace Aldator.Modules.Common
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;         

    public class ServerLogMessage
    {
        /// <summary>
        /// Must match the first byte of every record, or DeserializeMessages rejects it.
        /// </summary>
        internal static readonly byte MessageVersion = 1;
        internal static readonly ushort MessageCode = 0xA5A5;
        internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        
        public byte Severity { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.MinValue;

        public string Text { get; set;  }

        public void Serialize(Stream stream)
        {
            var bw = new BinaryWriter(stream);

            bw.Write(MessageVersion);
            bw.Write(this.Severity);
            bw.Write(MessageCode);
            // The cast drops fractional seconds, e.g. 00:01:30.9 UTC on the epoch day writes 90.
            bw.Write((uint)(this.Timestamp - Epoch).TotalSeconds);

            if (string.IsNullOrEmpty(this.Text) == false)
            {
                // The strict encoder throws on text it cannot encode, such as an unpaired
                // surrogate, instead of substituting characters.
                var encoding = new UTF8Encoding(false, true);
                var raw      = encoding.GetBytes(this.Text);

                bw.Write((uint)raw.Length);
                bw.Write(raw);
            }
            else
            {
                // Null and empty text both write a zero length, so both read back with Text left
                // null.
                bw.Write(0u);
            }
        }

        public static IEnumerable<ServerLogMessage> DeserializeMessages(Stream stream)
        {
            if (stream == null)
            {
                yield break;
            }

            if (stream.Length == 0)
            {
                yield break;
            }

            int bytesRead = 0;

            // When enumeration ends or the enumerator is disposed, the reader also closes the
            // caller's stream.
            using (var br = new BinaryReader(stream))
            {
                while (bytesRead < stream.Length)
                {
                    var message = new ServerLogMessage();

                    var protocolVersion = br.ReadByte();

                    if (protocolVersion != MessageVersion)
                    {
                        throw new ProtocolViolationException("Unexpected version in message header.");
                    }

                    ++bytesRead;

                    message.Severity = (byte)stream.ReadByte();
                    ++bytesRead;

                    var code = br.ReadUInt16();

                    if (code != MessageCode)
                    {
                        throw new ProtocolViolationException("Unexpected code in log message header.");
                    }

                    bytesRead += 2;

                    // extract uint32 timestamp
                    uint seconds = br.ReadUInt32();
                    bytesRead += 4;

                    message.Timestamp = Epoch.AddSeconds(seconds);
                    
                    // Get the length of the string
                    uint length = br.ReadUInt32();
                    bytesRead += 4;

                    // Rejects lengths that would overflow the int cast or run past the stream's
                    // end; e.g. with 10 bytes left, a length of 11 throws before allocating.
                    if (length > int.MaxValue || length > stream.Length - stream.Position)
                    {
                        throw new ProtocolViolationException("Text length in log message exceeds the available data.");
                    }

                    if (length > 0)
                    {
                        // The header is already consumed, so read the raw data
                        var encoded = new byte[length];

                        stream.ReadExactly(encoded, 0, (int)length);
                        bytesRead += (int)length;

                        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

                        // Invalid UTF-8 bytes throw instead of becoming replacement characters.
                        message.Text = encoding.GetString(encoded);
                    }

                    yield return message;
                }
            }
        }
    }
}
