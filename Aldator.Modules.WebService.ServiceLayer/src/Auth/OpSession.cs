/*
 * Describes a provider login session, indexed on UserId for grid lookups, holding the login time
 * and a set of front-channel logout URIs.
 */
using System.Collections.Generic;
using Aldator.Client.QuerySupport;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public class OpSession
    {
        [SydavanIndexAttribute(HashIndexPriority.Highest)]
        public string UserId { get; set; }
        public System.DateTime AuthTimeUtc;
        /// <summary>
        /// A HashSet keeps each logout URI once.
        /// </summary>
        public HashSet<string> FrontLogoutUris = new HashSet<string>();
    }
}
