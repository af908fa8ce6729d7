/*
 * Holds a query-generation reply read from JSON by the System.Text.Json property names: a refusal
 * flag, its reason, and the generated query spec.
 */
using System.Text.Json.Serialization;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Query;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

public class AiQueryGenerationResponse
{
    [JsonPropertyName("refused")]
    public bool Refused { get; set; }

    [JsonPropertyName("refusedReason")]
    public string RefusedReason { get; set; }

    [JsonPropertyName("query")]
    public QuerySpec Query { get; set; }
}
