/*
 * Describes one deployed grid and turns it into the byte layout sent to the grid service: a fixed
 * binary header followed by a camel-cased JSON copy of the public properties. Setting Name derives
 * ID through the name extension, which rejects names of 256 or more UTF-8 bytes. Deserialize skips
 * the header and rebuilds the object from the JSON alone.
 */

using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;

#pragma warning disable CA2211

namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// Provides a serialized representation of the InvocationGrid
    /// so that the data can be transferred to a remote aldator grid.
    /// Strings are converted to UTF8 byte[].
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class InvocationGrid
    {
        // Size of the fixed binary header written by Serialize.
        // We use this constant for the offset in Deserialization
        private const int MGTI_IGOBJ_SIZE = 256 + 8 + 1024 + 128;

        private static readonly JsonSerializerOptions s_jsonSerializerOptions = new()
        {
            // Serialize all property names as camel cased
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private string _name;

        internal IgFlags Flags { get; set; }

        /// <summary>
        /// Name of the Invocation Grid. Its UTF-8 representation must fit into 255 bytes.
        /// Setting the name also sets the ID.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // ID is assigned before _name, so a name that is too long throws while the
                // previous name and ID stay unchanged.
                ID = value.ToInvocationGridId();
                _name = value;
            }
        }

        /// <summary>
        /// 32-bit ID of the Invocation Grid, derived from its name.
        /// </summary>
        public uint ID { get; set; }

        /// <summary>
        /// Exectuable name that will be launched into the Invocation Grid to run Grid code.
        /// </summary>
        public string ExectuableName { get; set; }

        /// <summary>
        /// Argument Strings to pass to the grid code when it starts.
        /// </summary>
        public string Arguments { get; set; }

        /// <summary>
        /// IG Deployment type information
        /// </summary>
        public IgDeploymentType IgDeploymentType { get; set; }

        /// <summary>
        /// Absolute (or relative) Directory location for the location Grid Agent to execut the Grid code.
        /// This needs to be defined on all servers participating in the Invocation Grid.
        /// </summary>
        public string CodeLocation { get; set; }

        public byte[] StartupParam { get; set; }
        
        internal void Serialize(Stream stream)
        {
            var writer = new BinaryWriter(stream);

            // Make sure this is the only calculator for the size
            var buffer = new byte[Math.Max(256, 1024)];

            var nameBytes = Encoding.UTF8.GetBytes(Name);
            writer.Write(nameBytes, 0, nameBytes.Length);
            // Pads the name field to exactly 256 bytes, so a 3-byte name such as "Sim" is followed
            // by 253 zero bytes.
            writer.Write(buffer, 0, 256 - nameBytes.Length);

            writer.Write(ID);
            writer.Write((uint) Flags);

            writer.Write(buffer, 0, 1024);
            // With the 4-byte ID and the 4-byte flags, the header totals 256 + 8 + 1024 + 128 =
            // 1416 bytes, which matches MGTI_IGOBJ_SIZE.
            writer.Write(buffer, 0, 128);

            // The binary writer is flushed before the JSON writer starts, so the header reaches
            // the stream ahead of the JSON.
            writer.Flush();

            var jsonWriter = new Utf8JsonWriter(stream);
            JsonSerializer.Serialize(jsonWriter, this, s_jsonSerializerOptions);
            jsonWriter.Flush();
        }

        public static InvocationGrid Deserialize(byte[] bytes)
        {
            // Throws when bytes is shorter than the 1416-byte header, and no header field is ever
            // read back.
            var span = new ReadOnlySpan<byte>(bytes, MGTI_IGOBJ_SIZE, bytes.Length - MGTI_IGOBJ_SIZE);
            var reader = new Utf8JsonReader(span, isFinalBlock: true, state: default);
            return JsonSerializer.Deserialize(ref reader, InvocationGridJsonContext.Default.InvocationGrid);
        }
    }
}
