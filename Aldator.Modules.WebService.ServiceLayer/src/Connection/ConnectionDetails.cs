/*
 * Defines the data contract that carries one connection's name, type, optional string parameters
 * and status. Members are serialized under the short names given in each DataMember attribute.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Connection
{
    [DataContract]
    public class ConnectionDetails
    {
        [DataMember(Name = "name")]
        [Required]
        public string ConnectionName { get; set; }

        [DataMember(Name = "type")]
        [Required]
        public string Type { get; set; }

        [DataMember(Name = "parameters")]
        public Dictionary<string, string>? Parameters { get; set; }

        /// <summary>
        /// Status starts as ConnectionStatus.Unknown, so a newly built instance satisfies Required
        /// even before a status is assigned.
        /// </summary>
        [DataMember(Name = "status")]
        [Required]
        public ConnectionStatus Status { get; set; } = ConnectionStatus.Unknown;
    }
}
