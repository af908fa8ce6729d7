/*
 * Holds the JSON body posted to the password sign-in endpoint.
 */
namespace Aldator.Modules.WebService.Api.Services;

public class LoginRequest
{
    public string? Username { get; set; }

    public string? Password { get; set; }
}
