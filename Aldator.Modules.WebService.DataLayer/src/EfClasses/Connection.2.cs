/*
 * Entities for a named connection in a deployment, its name/argument parameter rows linked back by
 * ConnectionId, and the status enum it reports. Only name, type and status are marked DataMember,
 * so the IDs and the parameter collection stay out of JSON and contract output.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class Connection
    {
        public int ConnectionId { get; set; }
        public int DeploymentId { get; set; }
        [DataMember(Name = "name")]
        [Required]
        public string ConnectionName { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
        public ICollection<ConnectionParameter> ConnectionParameters { get; set; }        
        /// <summary>
        /// Starts at NotDeployed because the enum is numbered from 1, which leaves the default 0
        /// without a named member.
        /// </summary>
        [DataMember(Name = "status")]
        public ConnectionStatus Status { get; set; } = ConnectionStatus.NotDeployed;
    }

    public class ConnectionParameter
    {
        public int ConnectionParameterId { get; set; }
        public int ConnectionId { get; set; }
        [Required]
        public string ParameterName { get; set; }
        public string Argument { get; set; }
    }

    /// <summary>
    /// StringEnumConverter writes the EnumMember text, so NotDeployed serializes as "Not Deployed"
    /// with its space.
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ConnectionStatus
    {
        [EnumMember(Value = "Not Deployed")]
        NotDeployed = 1,
        [EnumMember(Value = "Running")]
        Running = 2,
        [EnumMember(Value = "Disabled")]
        Disabled = 3,
        [EnumMember(Value = "Error")]
        Error = 4,
        [EnumMember(Value = "Unknown")]
        Unknown = 5
    }
}
