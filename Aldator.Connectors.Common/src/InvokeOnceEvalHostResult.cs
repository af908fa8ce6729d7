/*
 * Result reported by one host: a success flag, a message, the host IP and the completion time,
 * which System.Text.Json fills through the constructor.
 */
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common
{
    using System;

    public class InvokeOnceEvalHostResult
    {
        [JsonConstructor]
        public InvokeOnceEvalHostResult(bool result, string resultMessage, string hostIP, DateTimeOffset completionTimestamp)
        {
            Result = result;
            ResultMessage = resultMessage;
            HostIP = hostIP;
            CompletionTimestamp = completionTimestamp;
        }

        [JsonPropertyName("result")] public bool Result { get; set; }

        /// <summary>
        /// This property has no JsonPropertyName, so by default it is written as "ResultMessage"
        /// while the others use camel-case names.
        /// </summary>
        public string ResultMessage { get; set; }

        [JsonPropertyName("hostIP")] public string HostIP { get; set; }

        [JsonPropertyName("completionTimestamp")]
        public DateTimeOffset CompletionTimestamp { get; set; }
    }
}
