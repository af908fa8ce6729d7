/*
 * ResourceFile stores one file's bytes, name and parameter string for a module, tagged with a
 * ResourceFileType; Module reaches these rows through its ResourceFiles collection.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public enum ResourceFileType
    {
        ModelZip,
        InstanceCsv,
        TrainedMLAlgorithmZip
    }

    [DataContract]
    public class ResourceFile
    {
        public int ResourceFileId { get; set; }
        public int ModuleId { get; set; }

        /// <summary>
        /// Required cannot reject a value-type enum, so an unset file type is ModelZip, numbered 0.
        /// </summary>
        [Required]
        public ResourceFileType ResourceFileType { get; set; }

        [Required]
        [DataMember(Name = "fileContents")]
        public byte[] FileContents { get; set; }

        [Required]
        [DataMember(Name = "filename")]
        public string Filename { get; set; }

        /// <summary>
        /// The column type caps Parameters at 4000 characters in the database.
        /// </summary>
        [Column(TypeName = "NVARCHAR(4000)")]
        [DataMember(Name = "parameters")]
        public string Parameters { get; set; }
    }
}
