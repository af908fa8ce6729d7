/*
 * Wraps a single prompt text in a serializable object.
 */
namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

[Serializable]
public class AiPrompt
{
    public string Prompt { get; set; }      // Prompt text.
}
