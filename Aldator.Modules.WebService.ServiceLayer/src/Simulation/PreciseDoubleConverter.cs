using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Simulation
{
    /// <summary>
    /// Writes a double with the digits that read back to the same value.
    /// </summary>
    public class PreciseDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            => writer.WriteRawValue(value.ToString("R", CultureInfo.InvariantCulture));
    }
}
