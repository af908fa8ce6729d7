/*
 * Holds the names of the authentication schemes and cookies, and picks identity settings per
 * request from the server port that accepted the connection, so one process listening on several
 * ports can serve different identity clients. Both client lookups take the first configured client
 * that has any redirect URI whose port equals the local port. They throw InvalidOperationException
 * when no client matches or the matching client's ClientId is blank.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

using Swashbuckle.AspNetCore.Annotations;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

using Microsoft.AspNetCore.WebUtilities;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using System;
using Microsoft.AspNetCore.Http;
using System.Linq;
using Auth = Aldator.Modules.WebService.ServiceLayer.Auth;


namespace Aldator.Modules.WebService.Api.Controllers
{

    /// <summary>
    /// Constants for the authentication schemes.
    /// </summary>
    public static class AuthSchemes
    {
        /// <summary>
        /// The authentication scheme for the Active Caching server.
        /// </summary>
        public const string ACAuthSchemeName = "ACAuthSIS";

        /// <summary>
        /// The authentication scheme for the Digital Twin server.
        /// </summary>
        public const string DTAuthSchemeName = "DTAuthSIS";

        /// <summary>
        /// The ACAuthCookieName.
        /// </summary>
        public const string ACAuthCookieName = "__AldaTor-AC-ISAuth";

        /// <summary>
        /// The DTAuthCookieName.
        /// </summary>
        public const string DTAuthCookieName = "__AldaTor-DT-ISAuth";


        /// <summary>
        /// Gets the authentication scheme to use for cookie authentication.
        /// </summary>
        /// <param name="httpContext">The HTTP context.</param>
        /// <returns>The authentication scheme.</returns>
        public static string GetCookieScheme(HttpContext httpContext)
        {
            // LocalPort is the server-side port of the connection, not the client's port.
            var port = httpContext.Connection.LocalPort;
            if (port == Auth.AppSSLPorts.ACPort)
            {
                return ACAuthSchemeName;
            }
            else
            {
                return DTAuthSchemeName;
            }
        }

        /// <summary>
        /// Retrieves the appropriate client ID based on the local port provided.
        /// </summary>
        /// <param name="httpContext">The HTTP context.</param>
        /// <param name="identityClients">The configured identity clients.</param>
        /// <returns>The client ID.</returns>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown when no identity client is configured with a RedirectUris entry matching the local port.
        /// </exception>
        public static string GetAuthClientId(HttpContext httpContext, Auth.IIdentityClients identityClients)
        {
            var localPort = httpContext.Connection.LocalPort;

            // A redirect URI counts only if it parses as an absolute URI. A URI with no explicit
            // port reports its scheme's default, 443 for https, so it matches only local port 443.
            // Unparseable entries are skipped, and when several clients match, the order returned
            // by GetAll decides.
            var cacheClient = identityClients.GetAll().FirstOrDefault(c =>
                c.RedirectUris.Any(uri =>
                    Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsedUri) &&
                    parsedUri.Port == localPort));

            // There is no fallback client: a port with no matching redirect URI always throws.
            if (cacheClient is null)
            {
                throw new InvalidOperationException($"No identity client is configured with a RedirectUris entry matching local port {localPort}.");
            }

            // A client that matches but has a null, empty or whitespace ClientId is rejected too,
            // so callers only ever receive a non-blank ID.
            if (string.IsNullOrWhiteSpace(cacheClient.ClientId))
            {
                throw new InvalidOperationException($"Identity client matching local port {localPort} has an empty ClientId.");
            }

            return cacheClient.ClientId;
        }

        /// <summary>
        /// Retrieves the identity client configuration that matches the local port.
        /// </summary>
        public static Auth.IdentityClient GetIdentityClient(HttpContext httpContext, Auth.IIdentityClients identityClients)
        {
            var localPort = httpContext.Connection.LocalPort;

            // This uses the same port match and the same two checks as GetAuthClientId, but it
            // returns the whole client. Callers that need more than the ID therefore read it from
            // the same matched entry.
            var client = identityClients.GetAll().FirstOrDefault(c =>
                c.RedirectUris.Any(uri =>
                    Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsedUri) &&
                    parsedUri.Port == localPort));

            if (client is null)
            {
                throw new InvalidOperationException($"No identity client is configured with a RedirectUris entry matching local port {localPort}.");
            }

            if (string.IsNullOrWhiteSpace(client.ClientId))
            {
                throw new InvalidOperationException($"Identity client matching local port {localPort} has an empty ClientId.");
            }

            return client;
        }
    }
}
