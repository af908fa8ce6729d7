/*
 * Contract that checks a token request's client authentication against the client's configured
 * method and returns true or false.
 */
using Aldator.Modules.WebService.Api.Services;

namespace Aldator.Modules.WebService.ServiceLayer.Auth;

public interface IOAuthClientAuthenticatorService
{
    Task<bool> AuthenticateAsync(IdentityClient client, TokenRequest request, CancellationToken cancellationToken = default);
}
