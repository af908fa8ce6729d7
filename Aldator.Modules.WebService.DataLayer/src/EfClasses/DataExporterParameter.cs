/*
 * Holds one name/argument pair for the data exporter given by DataExporterId, and a shared prefix
 * constant.
 */
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public partial class DataExporterParameter
    {
        public int DataExporterParameterId { get; set; }
        public int DataExporterId { get; set; }
        [Required]
        public string ParameterName { get; set; }
        public string Argument { get; set; }
    }
    public static class DataExportersConstants
    {
        /// <summary>
        /// A compile-time constant, so its value is copied into every assembly that uses it.
        /// </summary>
        public const string DataNamespacePrefix = "__aldator_export_data_";
    }
}
