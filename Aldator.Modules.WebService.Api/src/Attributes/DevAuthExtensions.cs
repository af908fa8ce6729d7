using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.Api.Attributes
{
    /// <summary>
    /// Options of the local development authentication: every request is signed in as <see cref="Identity"/>.
    /// </summary>
    public class DevAuthOptions : AuthenticationSchemeOptions
    {
        public ClaimsIdentity Identity { get; set; }
    }

    /// <summary>
    /// Local development authentication (DevFakes:Auth): NOT FOR PRODUCTION USE.
    /// </summary>
    public class DevAuthHandler : AuthenticationHandler<DevAuthOptions>
    {
        public DevAuthHandler(IOptionsMonitor<DevAuthOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var ticket = new AuthenticationTicket(new ClaimsPrincipal(Options.Identity), Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(ticket));
        }
    }

    public static class DevAuthExtensions
    {
        public const string SchemeName = "Dev Scheme";

        public static AuthenticationBuilder AddDevAuth(this AuthenticationBuilder builder, Action<DevAuthOptions> configureOptions)
        {
            return builder.AddScheme<DevAuthOptions, DevAuthHandler>(SchemeName, configureOptions);
        }
    }
}
