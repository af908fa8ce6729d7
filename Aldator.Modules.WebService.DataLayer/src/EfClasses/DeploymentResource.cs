/*
 * Stores a named file and its metadata text for a deployment; with DataContract but no DataMember,
 * data-contract serialization writes none of its properties.
 */
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class DeploymentResource
    {
        public int DeploymentResourceId { get; set; }
        public int DeploymentId { get; set; }
        public string Name { get; set; }
        public ResourceType Type { get; set; }
        public string Metadata { get; set; }
        public byte[] FileContent { get; set; }
    }
}
