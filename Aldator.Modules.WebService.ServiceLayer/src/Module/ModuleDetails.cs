/*
 * Describes a deployable module for serialization: each property goes out under a short lowercase
 * name, and only the name is marked as required for validation.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Module
{
    [DataContract]
    public class ModuleDetails
    {
        [Required]
        [DataMember(Name = "name")]
        public string ModuleName { get; set; }

        [DataMember(Name = "targetRuntime")]
        public TargetRuntime TargetRuntime { get; set; }

        [DataMember(Name = "moduleType")]
        public ModuleType ModuleType { get; set; }

        /// <summary>
        /// Instances created with new start as NotDeployed.
        /// </summary>
        [DataMember(Name = "status")]
        public ModuleStatus Status { get; set; } = ModuleStatus.NotDeployed;
    }
}
