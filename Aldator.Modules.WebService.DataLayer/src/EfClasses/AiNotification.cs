/*
 * Represents one AI-generated notification tied to an assistant, naming where it arose (module,
 * query, widget, instance, property, group) and, for anomalies, when it started. String locations
 * are capped at 4000 characters, and only members with DataMember names take part in data-contract
 * serialization. Equals decides whether two notifications repeat each other, while QueryIsMatch
 * tests one notification against optional filters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class AiNotification
    {
        [DataMember(Name = "id")]
        public int AiNotificationId { get; set; }
        /// <summary>
        /// Has no DataMember, so it is left out of data-contract serialization; it ties the
        /// notification to its assistant.
        /// </summary>
        public int AiAssistantId { get; set; }
        [DataMember(Name = "timestamp")]
        public long? Timestamp { get; set; }
        [DataMember(Name = "type")]
        public AiMessageType Type { get; set; }
        [MaxLength(4000)]
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [MaxLength(4000)]
        [DataMember(Name = "moduleName")]
        public string ModuleName { get; set; }
        [MaxLength(4000)]
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }
        [MaxLength(4000)]
        [DataMember(Name = "widgetName")]
        public string WidgetName { get; set; }
        [DataMember(Name = "anomalyStartTime")]
        public long? AnomalyStartTime { get; set; }
        [MaxLength(4000)]
        [DataMember(Name = "instanceId")]
        public string InstanceId { get; set; }
        [MaxLength(4000)]
        [DataMember(Name = "property")]
        public string Property { get; set; }
        [MaxLength(4000)]
        [DataMember(Name = "groupName")]
        public string GroupName { get; set; }
        /// <summary>
        /// Compares instance, type, anomaly start, timestamp, module, query, widget, property and
        /// group name with ordinal, case-sensitive string equality. Message and both ids take no
        /// part, so two notifications that differ only there count as equal. A null argument gives
        /// false.
        /// </summary>
        public bool Equals(AiNotification other)
        {
            if (other == null)
            {
                return false;
            }

            if (this.InstanceId != other.InstanceId)
            {
                return false;
            }

            if (this.Type != other.Type)
            {
                return false;
            }

            if (this.AnomalyStartTime != other.AnomalyStartTime)
            {
                return false;
            }

            if (this.Timestamp != other.Timestamp)
            {
                return false;
            }

            if (this.ModuleName != other.ModuleName)
            {
                return false;
            }

            if (this.QueryName != other.QueryName)
            {
                return false;
            }

            if (this.WidgetName != other.WidgetName)
            {
                return false;
            }

            if (this.Property != other.Property)
            {
                return false;
            }

            if (this.GroupName != other.GroupName)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Each argument is a filter that is skipped when null, so a call with all nulls matches
        /// every notification. String filters compare ordinally, ignoring case: modelName "trucks"
        /// matches a ModuleName of "Trucks", while a null ModuleName fails any non-null modelName.
        /// The modelName argument is checked against ModuleName.
        /// </summary>
        public bool QueryIsMatch(string modelName,
            string queryName,
            string widgetName,
            string instanceId,
            string property,
            string groupName,
            long? anomalyStartTime,
            AiMessageType? anomalyType)
        {
            // A given start time must equal this one exactly; when this AnomalyStartTime is null,
            // the lifted comparison makes the check fail.
            if (anomalyStartTime.HasValue)
            {
                if (this.AnomalyStartTime != anomalyStartTime)
                {
                    return false;
                }
            }

            if (anomalyType.HasValue)
            {
                if (anomalyType != this.Type)
                {
                    return false;
                }
            }

            if ((modelName != null) && (String.Compare(this.ModuleName, modelName, StringComparison.OrdinalIgnoreCase) != 0))
            {
                return false;
            }

            if ((queryName != null) && (String.Compare(this.QueryName, queryName, StringComparison.OrdinalIgnoreCase) != 0))
            {
                return false;
            }

            if ((widgetName != null) && (String.Compare(this.WidgetName, widgetName, StringComparison.OrdinalIgnoreCase) != 0))
            {
                return false;
            }

            if ((instanceId != null) && (String.Compare(this.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase) != 0))
            {
                return false;
            }

            if ((property != null) && (String.Compare(this.Property, property, StringComparison.OrdinalIgnoreCase) != 0))
            {
                return false;
            }

            if ((groupName != null) && (String.Compare(this.GroupName, groupName, StringComparison.OrdinalIgnoreCase) != 0))
            {
                return false;
            }

            return true;
        }
    }
}
