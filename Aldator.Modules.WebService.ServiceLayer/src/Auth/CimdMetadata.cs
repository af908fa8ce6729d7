/*
 * JSON model of a client metadata document fetched by CimdResolverService, where JsonPropertyName
 * maps the document's snake_case keys onto these properties. Of these fields, only redirect_uris
 * must be present. token_endpoint_auth_method, its signing alg and jwks_uri are checked before an
 * IdentityClient is built from the rest.
 */
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Auth;

internal class CimdMetadata
{
    [JsonPropertyName("client_id")]
    public string ClientId { get; set; }

    [JsonPropertyName("client_name")]
    public string ClientName { get; set; }

    [JsonPropertyName("client_uri")]
    public string ClientUri { get; set; }

    [JsonPropertyName("redirect_uris")]
    public string[] RedirectUris { get; set; }

    [JsonPropertyName("grant_types")]
    public string[] GrantTypes { get; set; }

    [JsonPropertyName("token_endpoint_auth_method")]
    public string TokenEndpointAuthMethod { get; set; }

    [JsonPropertyName("token_endpoint_auth_signing_alg")]
    public string TokenEndpointAuthSigningAlg { get; set; }

    [JsonPropertyName("jwks_uri")]
    public string JwksUri { get; set; }

    [JsonPropertyName("scope")]
    public string Scope { get; set; }
}
