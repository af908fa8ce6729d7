/*
 * Entities for a deployment's data exporters: each DataExporter carries a type, a status and
 * name/argument parameter rows linked by DataExporterId, beside a shared prefix constant. Only
 * name, type and status are marked DataMember, so the IDs and parameters stay out of serialized
 * output.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public static class DataExportersConstants
    {
        /// <summary>
        /// Being const, the value is compiled into every assembly that references it, so a change
        /// needs those rebuilt.
        /// </summary>
        public const string DataNamespacePrefix = "__aldator_export_data_";
    }

    [DataContract]
    public class DataExporter
    {
        public int DataExporterId { get; set; }
        public int DeploymentId { get; set; }
        [DataMember(Name = "name")]
        [Required]
        public string DataExporterName { get; set; }
        [DataMember(Name = "type")]
        public DataExporterType Type { get; set; }
        public ICollection<DataExporterParameter> DataExporterParameters { get; set; }
        /// <summary>
        /// Starts at Inactive because the enum begins at 1 and 0 has no member.
        /// </summary>
        [DataMember(Name = "status")]
        public DataExporterStatus Status { get; set; } = DataExporterStatus.Inactive;
    }

    public class DataExporterParameter
    {
        public int DataExporterParameterId { get; set; }
        public int DataExporterId { get; set; }
        [Required]
        public string ParameterName { get; set; }
        public string Argument { get; set; }
    }

    /// <summary>
    /// The contract text for PowerBI is "Power BI"; its number is 1, and it is the only member.
    /// </summary>
    [DataContract]
    public enum DataExporterType
    {
        [EnumMember(Value = "Power BI")]
        PowerBI = 1
    }

    [DataContract]
    public enum DataExporterStatus
    {
        [EnumMember(Value = "Inactive")]
        Inactive = 1,

        [EnumMember(Value = "Active")]
        Active =2
    }
}
