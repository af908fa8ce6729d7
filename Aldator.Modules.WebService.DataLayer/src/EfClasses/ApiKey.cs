/*
 * Stores one API key that grants access to a single deployment's API, with a required key string
 * of at most 100 characters and an optional description. Only id, key and description carry
 * DataMember names, so the deployment link stays out of data-contract serialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public partial class ApiKey
    {
        /// <summary>
        /// Primary key by Entity Framework naming convention, written as "id" when serialized.
        /// </summary>
        [DataMember(Name = "id")]
        public int ApiKeyId { get; set; }
        /// <summary>
        /// Reference to the <see cref="Deployment"/> that this <see cref="ApiKey"/> instance applies to.
        /// </summary>
        public int DeploymentId { get; set; }
        /// <summary>
        /// Gets and sets the <see cref="Deployment"/> instance.
        /// </summary>
        public Deployment Deployment { get; set; }
        /// <summary>
        /// The Api key is when any use initiates any interaction with this application. It
        /// is not dependent on an instance of <see cref="IdentityEx.ApplicationUser"/>
        /// but is dependent on <see cref="Deployment"/> as it authorizes access to any of 
        /// its API.
        /// </summary>
        [Required]
        [DataMember(Name = "key")]
        [MaxLength(100)]
        public string KeyValue { get; set; }
        /// <summary>
        /// A meaningful description for this key, enabling someone to remember why it has been
        /// created in the first place.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
