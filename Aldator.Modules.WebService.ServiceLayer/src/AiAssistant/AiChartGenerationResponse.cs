/*
 * Holds a chart-generation reply read from JSON by the System.Text.Json property names: a refusal
 * flag, its reason, and the generated chart as widget details.
 */
using System.Text.Json.Serialization;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Widget;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

public class AiChartGenerationResponse
{
    [JsonPropertyName("refused")]
    public bool Refused { get; set; }

    [JsonPropertyName("refusedReason")]
    public string RefusedReason { get; set; }

    [JsonPropertyName("chart")]
    public WidgetDetails Chart { get; set; } // Chart details.
}
