namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

/// <summary>
/// Holds all AI prompts for a particular product type, after they have been loaded from files on disk.
/// </summary>
public sealed class AiPromptSet
{
    public required string SystemPrompt { get; init; }
    public required string GeneralChatPrompt { get; init; }
    public required string QueryPrompt { get; init; }
    public required string ChartPrompt { get; init; }
    public required string QueryAnomalyPrompt { get; init; }
    public required string QueryAnomalyPromptCustom { get; init; }
    public required string ChartAnomalyPrompt { get; init; }
    public required string ChartAnomalyPromptCustom { get; init; }
}

/// <summary>
/// Loads and caches all AI prompts from the application's local text files at singleton construction time.
/// This ensures that all prompt file reads happen exactly once, and that file content remains unchanged for the application's lifetime.
/// </summary>
public sealed class AiPromptCache
{
    public AiPromptSet ActiveCaching { get; }
    public AiPromptSet DigitalTwins { get; }

    public AiPromptCache()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        ActiveCaching = Load(baseDir, "ActiveCaching");
        DigitalTwins = Load(baseDir, "DigitalTwins");
    }

    private static AiPromptSet Load(string parentDirectory, string productType)
    {
        var productPromptsDir = Path.Combine(parentDirectory, "AiAssistant", "Prompts", productType);
        return new AiPromptSet
        {
            SystemPrompt = File.ReadAllText(Path.Combine(productPromptsDir, "SystemPrompt.txt")),
            GeneralChatPrompt = File.ReadAllText(Path.Combine(productPromptsDir, "GeneralChatPrompt.txt")),
            QueryPrompt = File.ReadAllText(Path.Combine(productPromptsDir, "QueryPrompt.txt")),
            ChartPrompt = File.ReadAllText(Path.Combine(productPromptsDir, "ChartPrompt.txt")),
            ChartAnomalyPrompt = File.ReadAllText(Path.Combine(productPromptsDir, "ChartAnomalyPrompt.txt")),
            QueryAnomalyPrompt = File.ReadAllText(Path.Combine(productPromptsDir, "QueryAnomalyPrompt.txt")),
            ChartAnomalyPromptCustom = File.ReadAllText(Path.Combine(productPromptsDir, "ChartAnomalyPromptCustom.txt")),
            QueryAnomalyPromptCustom = File.ReadAllText(Path.Combine(productPromptsDir, "QueryAnomalyPromptCustom.txt"))
        };
    }
}
