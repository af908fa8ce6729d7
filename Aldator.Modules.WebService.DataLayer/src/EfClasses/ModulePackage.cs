/*
 * Groups modules of a deployment for one target runtime, along with a single package file and a
 * deployment status.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    /// <summary>
    /// Encapsulates a collection of modules for deployment.
    /// </summary>
    [DataContract]
    public partial class ModulePackage
    {
        public int ModulePackageId { get; set; }
        public int DeploymentId { get; set; }
        [DataMember(Name = "status")]
        public ModuleStatus Status { get; set; }
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "targetRuntime")]
        public TargetRuntime TargetRuntime { get; set; }
        /// <summary>
        /// Linked through ResourceFile.ModulePackageId; not a DataMember, so file bytes stay out of
        /// this class's serialized form.
        /// </summary>
        public ResourceFile ModulePackageFile { get; set; }
        public ICollection<Module> Modules { get; set; }
    }
}
