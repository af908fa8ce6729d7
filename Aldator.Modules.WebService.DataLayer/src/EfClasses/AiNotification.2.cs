/*
 * Holds one AI assistant notification as an Entity Framework entity whose DataMember names set its
 * serialized field names. Equals decides whether two notifications describe the same event by
 * comparing their identifying fields. QueryIsMatch filters stored notifications against optional
 * criteria, skipping each null criterion. The two differ on casing: Equals compares strings
 * exactly, while QueryIsMatch ignores case.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class AiNotification
    {
        [DataMember(Name = "id")]
        public int AiNotificationId { get; set; }

        /// <summary>
        /// Carries no DataMember, so data-contract serialization leaves the owning assistant's key
        /// out of the output.
        /// </summary>
        public int AiAssistantId { get; set; }

        [DataMember(Name = "timestamp")]
        public long? Timestamp { get; set; }

        [DataMember(Name = "type")]
        public AiMessageType Type { get; set; }

        /// <summary>
        /// Each text column is mapped to NVARCHAR(4000), so the database column holds at most 4000
        /// characters per value.
        /// </summary>
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "message")]
        public string Message { get; set; }

        // myModule
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "moduleName")]
        public string ModuleName { get; set; }
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "queryName")]
        public string QueryName { get; set; }

        //@AllSalesReps
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "widgetName")]
        public string WidgetName { get; set; }

        [DataMember(Name = "anomalyStartTime")]
        public long? AnomalyStartTime { get; set; }

        // For link to location on drilldown
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "instanceId")]
        public string InstanceId { get; set; }
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "property")]
        public string Property { get; set; }
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "groupName")]
        public string GroupName { get; set; }

        /// <summary>
        /// Compares identifying fields only. AiNotificationId, AiAssistantId and Message are
        /// ignored, so two rows with different keys or wording but the same event details count as
        /// equal. String checks use ==, which is ordinal and case-sensitive, and null equals only
        /// null.
        /// </summary>
        public bool Equals(AiNotification other)
        {
            if (other == null)
                return false;

            if (this.InstanceId != other.InstanceId)
                return false;
            if (this.Type != other.Type)
                return false;
            // Lifted nullable comparison: two nulls are equal, while null against any value makes
            // this return false.
            if (this.AnomalyStartTime != other.AnomalyStartTime)
                return false;
            if (this.Timestamp != other.Timestamp)
                return false;

            // myModule
            if (this.ModuleName != other.ModuleName)
                return false;
            if (this.QueryName != other.QueryName)
                return false;
            //@AllSalesReps
            if (this.WidgetName != other.WidgetName)
                return false;

            // For link to location on drilldown
            if (this.Property != other.Property)
                return false;
            if (this.GroupName != other.GroupName)
                return false;

            return true;
        }

        /// <summary>
        /// Used to determin if a notification should be purged based on optional query criteria.
        /// If no criteria is specified, this always returns true
        /// 
        /// If any criteria is specified and it doesnt match the value in this instance then this returns false
        /// </summary>
        public bool QueryIsMatch(
            string modelName, 
            string queryName, 
            string widgetName, 
            string instanceId, 
            string property, 
            string groupName, 
            long? anomalyStartTime,
            AiMessageType? anomalyType
            )
        {
            // A null criterion is skipped. A value must match exactly, so passing 1000 rejects a
            // notification whose AnomalyStartTime is null or 999.
            if(anomalyStartTime.HasValue == true)
            {
                if (this.AnomalyStartTime != anomalyStartTime)
                {
                    return false;
                }
            }
            if (anomalyType.HasValue == true)
            {
                if (this.Type != anomalyType)
                {
                    return false;
                }
            }
            // A null criterion is ignored, but an empty string still acts as a filter. With
            // criterion "Sales", a stored "SALES" matches, while a stored null ModuleName sorts
            // before any string and fails.
            if (modelName != null && String.Compare(ModuleName, modelName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (queryName != null && String.Compare(QueryName, queryName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (widgetName != null && String.Compare(WidgetName, widgetName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (instanceId != null && String.Compare(InstanceId, instanceId, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (property != null && String.Compare(Property, property, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (groupName != null && String.Compare(GroupName, groupName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            // Reached only when every supplied criterion matched, including when all of them were
            // null.
            return true;
        }  // QueryIsMatch
    }
}
