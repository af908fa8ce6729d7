/*
 * Groups messaging and persistence connection details into one data-contract object for
 * serialization.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Connection
{
    /// <summary>
    /// Both lists start empty, so a new summary serializes with two empty collections.
    /// </summary>
    [DataContract]
    public class ConnectionsSummary
    {
        /// <summary>
        /// All messaging connections
        ///</summary>
        [DataMember]
        public List<ConnectionDetails> MessagingConnections { get; set; } = new List<ConnectionDetails>();

        /// <summary>
        /// All persistence connections
        ///</summary>
        [DataMember]
        public List<ConnectionDetails> PersistenceConnections { get; set; } = new List<ConnectionDetails>();
    }
}
