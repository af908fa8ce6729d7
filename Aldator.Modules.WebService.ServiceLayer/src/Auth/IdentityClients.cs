/*
 * Holds the registered OpenID Connect clients, bound once from the IdentityClients configuration
 * section into a list, and looks them up by client id.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using System.Linq;
using Aldator.Modules.WebService.DataLayer.GridModels;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public class IdentityClient
    {

        public string ClientId { get; set; } = "";
        public List<string> RedirectUris { get; set; } = new List<string>();
        public List<string> PostLogoutRedirectUris { get; set; } = new List<string>();
        public string? FrontChannelLogoutUri { get; set; }
        public List<string> AllowedScopes { get; set; } = new List<string>();
        public bool RequirePkce { get; set; } = true;
        public bool RequireS256 { get; set; } = true;
        public string? InternalLoginFormUri { get; set; }
        public string CertPath { get; set; } = string.Empty;
        public string CertPassword { get; set; } = string.Empty;
        /// <summary>
        /// All four lifetimes are in seconds: 172800 is two days, 86400 one day.
        /// </summary>
        public int AbsoluteRefreshTokenLifetime { get; set; } = 172800; // 2 days
        public int SlidingRefreshTokenLifetime { get; set; } = 86400; // 1days

        public int AccessTokenLifetime { get; set; } = 3600; // 1 hour
        public int IdentityTokenLifetime { get; set; } = 300; // 5 minutes
        
    }


    public class InMemoryClientStore : IIdentityClients
    {
        private Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private List<IdentityClient> _clients = new List<IdentityClient>();

        public InMemoryClientStore(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {

            _configuration = configuration;
            // Binding happens once here, so configuration changes made later are not seen by this
            // instance.
            _configuration.GetSection("IdentityClients").Bind(_clients);
        }

        public IdentityClient? Get(string clientId)
        {
            // Exact, case-sensitive match; with duplicate ids the first entry wins, and an unknown
            // id gives null.
            return _clients.FirstOrDefault(c => c.ClientId == clientId);
        }

        public IEnumerable<IdentityClient> GetAll()
        {
            // Returns the internal list itself, not a copy.
            return _clients;
        }
    }

}
