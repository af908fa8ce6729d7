/*
 * Per-deployment AI assistant settings that own a set of notifications, with (DeploymentId,
 * AiAssistantId) kept unique by DataContext. Only AiAssistantId carries DataMember, so contract
 * serialization writes it as "id" and leaves every other property out.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class AiAssistant
    {
        [DataMember(Name = "id")]
        public int AiAssistantId { get; set; }
        
        public int DeploymentId { get; set; }
        public bool ConsentGiven { get; set; }
        public bool AiEnabled { get; set; }

        public int DetectionRefreshInterval { get; set; }
        public int SaveAnomalyDataIntervalSec { get; set; }

        public ICollection<AiNotification> AiNotifications { get; set; }
    }
}
