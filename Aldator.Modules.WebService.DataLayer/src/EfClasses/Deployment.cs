/*
 * Models one deployment owned by an organization and acts as the root for everything configured in
 * it: modules and their packages, API keys, connectors, exporters, queries, widgets, recordings,
 * simulations, digital twins and resources. The single references for the AI assistant and UI
 * settings allow at most one of each per deployment. A new instance has HealthCheck set to
 * Disabled, the enum's 0 value.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public partial class Deployment
    {
        public int DeploymentId { get; set; }
        public int OrganizationId { get; set; }
        [Required()]
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The Display names are labels for UI forms and validation messages; they do not change
        /// column names.
        /// </summary>
        [Display(Name = "AldaTor Connection String")]
        public string AldatorConnectionString { get; set; }
        [Display(Name = "Health Monitoring")]
        public HealthCheck HealthCheck { get; set; }
        [Display(Name = "External ID")]
        public string ExternalId { get; set; }
        public ICollection<Module> Modules { get; set; }
        public ICollection<ModulePackage> ModulePackages { get; set; }
        public ICollection<ApiKey> ApiKeys { get; set; }
        public AiAssistant AiAssistant { get; set; }
        public UiSettings UiSettings { get; set; }
        public ICollection<DeploymentResource> DeploymentResources { get; set; }
        public ICollection<Connection> Connections { get; set; }
        public ICollection<DataExporter> DataExporters { get; set; }
        public ICollection<Widget> Widgets { get; set; }
        public ICollection<Query> Queries { get; set; }
        public ICollection<MessageRecording> MessageRecordings { get; set; }
        public ICollection<Simulation> Simulations { get; set; }
        public ICollection<DigitalTwinMetadata> DigitalTwins { get; set; }
    }
}
