/*
 * Contract for turning a URL client_id and requested redirect URI into an IdentityClient.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Auth;

public interface ICimdResolverService
{
    Task<IdentityClient> ResolveCimdClientAsync(Uri clientIdUri, string requestedRedirectUri);
}
