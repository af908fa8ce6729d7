using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

public class AiMessageDetails
{
    /// <summary>
    /// Gets or sets the timestamp associated with this AI message information, if any.
    /// </summary>
    public long? Timestamp { get; set; }

    /// <summary>
    /// Gets or sets the AI message type.
    /// </summary>
    public AiMessageType Type { get; set; }
    
    /// <summary>
    /// Gets or sets the text or content of this AI message information.
    /// This may be a user's or assistant's message text,
    /// or informational or error text from the assistant.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the module name associated within this message, if any.
    /// </summary>
    public string ModuleName { get; set; }
    
    /// <summary>
    /// Gets or sets the query name associated within this message, if any.
    /// </summary>
    public string QueryName { get; set; }
    
    /// <summary>
    /// Gets or sets the widget name associated within this message, if any.
    /// </summary>
    public string WidgetName { get; set; }
        
    /// <summary>
    /// Gets or sets the anomaly start time.
    /// Required since when an anomaly occurs, the data that we save may be different at the start and end time.
    /// We should save the data including the anomaly.
    /// </summary>
    public long? AnomalyStartTime { get; set; }
    
    /// <summary>
    /// Gets or sets the id of the instance where the anomaly comes from.
    /// </summary>
    public string InstanceId { get; set; }
    
    /// <summary>
    /// Gets or sets the property of the node where the anomaly comes from.
    /// </summary>
    public string Property { get; set; }
    
    /// <summary>
    /// Gets or sets the name of the group.
    /// </summary>
    public string GroupName { get; set; }
}
