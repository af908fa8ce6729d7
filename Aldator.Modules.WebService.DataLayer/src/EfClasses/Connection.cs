/*
 * Records a named connector of a free-text type within a deployment, with its parameters held as
 * child rows; a new instance starts with status NotDeployed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class Connection
    {
        public int ConnectionId { get; set; }
        public int DeploymentId { get; set; }
        [Required]
        [DataMember(Name = "name")]
        public string ConnectionName { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
        /// <summary>
        /// Not a DataMember, so parameters are left out of data-contract serialization.
        /// </summary>
        public ICollection<ConnectionParameter> ConnectionParameters { get; set; }
        [DataMember(Name = "status")]
        public ConnectionStatus Status { get; set; } = ConnectionStatus.NotDeployed;
    }
}
