/*
 * Outcome of an SMI operation on one host, written as camel-case JSON by ToJson and read back by
 * FromJson.
 */
namespace Aldator.Connectors.Common
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public class SMIOperationResult
    {
        [JsonConstructor]
        public SMIOperationResult(bool result, string resultMessage, string hostIP, DateTimeOffset completionTimestamp)
        {
            Result = result;
            ResultMessage = resultMessage;
            HostIP = hostIP;
            CompletionTimestamp = completionTimestamp;
        }

        public bool Result { get; set; }

        public string ResultMessage { get; set; }

        public string HostIP { get; set; }

        public DateTimeOffset CompletionTimestamp { get; set; }

        public static string ToJson(SMIOperationResult obj)
        {
            // The camel-case policy writes the names as result, resultMessage, hostIP and
            // completionTimestamp.
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            return JsonSerializer.Serialize(obj, options);
        }

        public static SMIOperationResult FromJson(string jsonObject)
        {
            // Case-insensitive matching lets FromJson read both the camel-case names written by
            // ToJson and PascalCase names, and bind them to the constructor parameters.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // Malformed JSON throws JsonException, while the JSON literal null throws
            // InvalidOperationException instead of returning null.
            return JsonSerializer.Deserialize<SMIOperationResult>(jsonObject, options)
                        ?? throw new InvalidOperationException("JSON deserializer returned null for SMIOperationResult.");
        }
    }

}
