/*
 * Stores a file's bytes, name, type and optional parameter text, attached through nullable keys to
 * a module, a module package, or neither.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class ResourceFile
    {
        public int ResourceFileId { get; set; }
        public int? ModuleId { get; set; }
        public int? ModulePackageId { get; set; }
        [Required]
        public ResourceFileType ResourceFileType { get; set; }
        [Required]
        [DataMember(Name = "fileContents")]
        public byte[] FileContents { get; set; }
        [Required]
        [DataMember(Name = "filename")]
        public string Filename { get; set; }
        /// <summary>
        /// Capped at 4000 characters; contents and filename are required, while parameters may be
        /// null.
        /// </summary>
        [MaxLength(4000)]
        [DataMember(Name = "parameters")]
        public string Parameters { get; set; }
    }
}
