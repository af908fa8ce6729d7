using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

[Serializable]
public class AiMessage
{
    public AiMessageType Type { get; set; }                    // Message or Prompt.
    public AiMessageContent Content { get; set; }              // Message of prompt content.
    public DateTime Timestamp { get; set; } = DateTime.MinValue;       // Message created time.
}


[Serializable]
public class AiMessageContent
{
    public string Message { get; set; }       // Message text.
    public string ModuleName { get; set; }    // Name of the module.
    public string QueryName { get; set; }     // Anomly query name
    public string WidgetName { get; set; }    // Anomly widget name
}
