/*
 * Holds a chat reply read from JSON by the System.Text.Json property names: a refusal flag with
 * its reason, plus flags saying whether a query or chart can be created, each paired with a
 * suggested title.
 */
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

public class AiChatResponse
{
    [JsonPropertyName("refused")]
    public bool Refused { get; set; }

    [JsonPropertyName("refusedReason")]
    public string RefusedReason { get; set; }

    [JsonPropertyName("canCreateQuery")]
    public bool CanCreateQuery { get; set; }

    [JsonPropertyName("suggestedQueryTitle")]
    public string SuggestedQueryTitle { get; set; }

    [JsonPropertyName("canCreateChart")]
    public bool CanCreateChart { get; set; }

    [JsonPropertyName("suggestedChartTitle")]
    public string SuggestedChartTitle { get; set; }
}
