/*
 * Reports the outcome of an operation applied to many items: one overall HTTP status, plus the
 * items that succeeded and those that failed with a message.
 */
namespace Aldator.Modules.WebService.ServiceLayer;

using System.Net;

public class BulkOperationResult
{
    public HttpStatusCode Result { get; set; }
    /// <summary>
    /// Neither list has an initializer, so both stay null until the producer assigns them.
    /// </summary>
    public List<string> Successes { get; set; }
    public List<OperationError> Errors { get; set; }
}

public class OperationError
{
    public string Name {get; set;}
    public string Message {get;set;}
}
