using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class Module
    {
        public int ModuleId { get; set; }
        public int DeploymentId { get; set; }

        // A class to represent the aldator module
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The .Net runtime mode
        /// </summary>
        [DataMember(Name = "targetRuntime")]
        public TargetRuntime TargetRuntime { get; set; }
        /// <summary>
        /// Message Queue module or a Api Route Module
        /// </summary>
        [DataMember(Name = "moduleType")]
        public ModuleType ModuleType { get; set; }

        /// <summary>
        /// A json blob that describes the configuration of the module
        /// </summary>
        [DataMember(Name = "moduleConfig")]
        public string ModuleConfigurationAsJson { get; set; }

        /**************************************************************
       * Navigation Properties
       **************************************************************/
        public ICollection<ResourceFile> ResourceFiles { get; set; }

        [DataMember(Name = "status")]
        public ModuleStatus Status { get; set; } = ModuleStatus.NotDeployed;
    }
}
