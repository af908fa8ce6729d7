using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AzureWatchdogService
{
    /// <summary>
    /// ScheduledEventsApproval - document approving VM access for maintenance operation
    /// </summary>
    [DataContract]
    public class ScheduledEventsApproval
    {
        [DataMember]
        public List<StartRequest> StartRequests = new List<StartRequest>();
    }

    /// <summary>
    /// StartRequest - instruction to start a maintenance operation
    /// </summary>
    [DataContract]
    public class StartRequest
    {
        [DataMember]
        public string EventId { get; set; }

        public StartRequest(string eventId)
        {
            this.EventId = eventId;
        }
    }
}
