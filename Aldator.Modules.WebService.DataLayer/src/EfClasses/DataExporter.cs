/*
 * Records a named data exporter of a free-text type within a deployment, with name/argument
 * parameters as child rows; a new instance starts Inactive.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class DataExporter
    {
        public int DataExporterId { get; set; }
        public int DeploymentId { get; set; }
        [Required]
        [DataMember(Name = "name")]
        public string DataExporterName { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
        public ICollection<DataExporterParameter> DataExporterParameters { get; set; }
        /// <summary>
        /// DataExporterStatus has no string converter, so Newtonsoft writes this as a number by
        /// default.
        /// </summary>
        [DataMember(Name = "status")]
        public DataExporterStatus Status { get; set; } = DataExporterStatus.Inactive;
    }
}
