/*
 * Deployment is the hub entity: it belongs to an organization through OrganizationId and groups
 * the modules, API keys, connections, data exporters, widgets, queries and resources that each
 * carry a DeploymentId back to it, plus single AiAssistant and UiSettings links. The enums beside
 * it are numbered from 0, so Disabled or Unspecified is what an unset property of those types
 * holds.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public enum HealthCheck
    {
        Disabled,
        Enabled
    }

    public enum IdentityServiceProviderType
    {
        Unspecified,
        AldaTorIdentityService,
        AzureB2C,
        IdentityServer
    }

    public enum DeploymentType
    {
        Unspecified,
        Azure,
        OnPrem
    }

    public class Deployment
    {
        public int DeploymentId { get; set; }
        public int OrganizationId { get; set; }

        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Display names are the labels UI scaffolding and validation messages show in place of the
        /// property name.
        /// </summary>
        [Display(Name = "AldaTor Connection String")]
        public string AldatorConnectionString { get; set; }
        [Display(Name = "Health Monitoring")]
        public HealthCheck HealthCheck { get; set; }
        [Display(Name = "External ID")]
        public string ExternalId { get; set; }  // Use for identity service user store deployment Id

        public ICollection<Module> Modules { get; set; }
        public ICollection<ApiKey> ApiKeys { get; set; }
        public AiAssistant AiAssistant { get; set; }
        public UiSettings UiSettings { get; set; }
        public ICollection<DeploymentResource> DeploymentResources { get; set; }
        public ICollection<Connection> Connections { get; set; }
        public ICollection<DataExporter> DataExporters { get; set; }
        public ICollection<Widget> Widgets { get; set; }
        public ICollection<Query> Queries { get; set; }
    }

    /// <summary>
    /// Keeps a whole file in FileContent next to a free-text Metadata string and a ResourceType
    /// tag, one row per resource of a deployment.
    /// </summary>
    [DataContract]
    public class DeploymentResource
    {
        public int DeploymentResourceId { get; set; }
        public int DeploymentId { get; set; }
        public string Name { get; set; }
        public ResourceType Type { get; set; }  // Add new enums for new types
        public string Metadata { get; set; }
        public byte[] FileContent { get; set; }
    }
    /// <summary>
    /// MapIcon is 0 and so also the value of an unset Type; add new members after it so stored
    /// numbers keep their meaning.
    /// </summary>
    public enum ResourceType
    {
        MapIcon
    }
}
