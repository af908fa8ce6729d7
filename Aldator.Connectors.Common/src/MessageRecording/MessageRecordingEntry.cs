/*
 * Stores one recorded message (id, model, timestamp, text) and converts it to and from JSON.
 * ToJson writes camelCase names, FromJson accepts names in any case, and Partition never enters
 * the JSON.
 */
namespace Aldator.Connectors.Common.MessageRecording
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public class MessageRecordingEntry
    {
        [Required]
        public string Id { get; set; }

        [Required]
        public string Model { get; set; }

        [Required]
        public DateTimeOffset Timestamp { get; set; }

        [Required]
        public string Message { get; set; }

        /// <summary>
        /// Partition is skipped both ways, so an entry read by FromJson has Partition 0 until the
        /// caller sets it.
        /// </summary>
        [JsonIgnore]
        public int Partition { get; set; }

        public static string ToJson(MessageRecordingEntry obj)
        {
            JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            return JsonSerializer.Serialize(obj, options);
        }

        public static MessageRecordingEntry FromJson(string jsonObject)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // The JSON text "null" deserializes to null; this throws instead of returning it.
            return JsonSerializer.Deserialize<MessageRecordingEntry>(jsonObject, options) ??
                        throw new InvalidOperationException(
                            "JSON deserializer returned null for MessageRecordingEntry.");
        }

    }
}
