/*
 * Carries one data exporter's settings across the service boundary. The data contract names expose
 * the properties as "name", "type", "parameters" and "status".
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.DataExporter;

[DataContract]
public class DataExporterDetails
{
    [Required]
    [DataMember(Name = "name")]
    public string DataExporterName { get; set; }

    [Required]
    [DataMember(Name = "type")]
    public string Type { get; set; }

    [DataMember(Name = "parameters")]
    public Dictionary<string, string> Parameters { get; set; }

    /// <summary>
    /// Defaults to Inactive, so AddNewDataExporter starts the exporter on the grid only when the
    /// caller sends an active status.
    /// </summary>
    [Required]
    [DataMember(Name = "status")]
    public DataExporterStatus Status { get; set; } = DataExporterStatus.Inactive;
}
