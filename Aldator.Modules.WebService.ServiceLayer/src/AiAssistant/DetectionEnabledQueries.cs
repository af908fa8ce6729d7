/*
 * Holds two string sequences, one for queries and one for widgets.
 */
namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

public class DetectionEnabledQueries
{
    public IEnumerable<string> Queries { get; set; }
    public IEnumerable<string> Widgets { get; set; }    
}
