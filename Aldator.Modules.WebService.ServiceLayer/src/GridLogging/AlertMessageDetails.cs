using System;
using System.Runtime.Serialization;
using Aldator.Modules.Abstractions;

namespace Aldator.Modules.WebService.ServiceLayer.GridLogging;

/// <summary>
/// One message of a deployment's log, as the grid logger keeps it.
/// </summary>
[DataContract]
public class AlertMessageDetails
{
    [DataMember(Name = "id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [DataMember(Name = "timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [DataMember(Name = "severity")]
    public AlertSeverity Severity { get; set; }

    [DataMember(Name = "category")]
    public string Category { get; set; }

    [DataMember(Name = "message")]
    public string Message { get; set; }
}
