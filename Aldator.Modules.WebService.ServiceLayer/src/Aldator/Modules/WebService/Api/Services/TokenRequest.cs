/*
 * Holds the form fields posted to a token endpoint, using the standard OAuth 2.0 parameter names,
 * so MVC model binding can fill one object from a form-encoded request body.
 */
namespace Aldator.Modules.WebService.Api.Services;

using Microsoft.AspNetCore.Mvc;

public class TokenRequest
{
    /// <summary>
    /// Every field is nullable because which ones arrive depends on grant_type; any missing form
    /// field stays null.
    /// </summary>
    [FromForm(Name = "grant_type")]
    public string? GrantType { get; set; }

    [FromForm(Name = "client_id")]
    public string? ClientId { get; set; }

    [FromForm(Name = "code")]
    public string? Code { get; set; }

    [FromForm(Name = "redirect_uri")]
    public string? RedirectUri { get; set; }

    [FromForm(Name = "code_verifier")]
    public string? CodeVerifier { get; set; }

    [FromForm(Name = "refresh_token")]
    public string? RefreshToken { get; set; }

    [FromForm(Name = "scope")]
    public string? Scope { get; set; }

    [FromForm(Name = "client_assertion_type")]
    public string? ClientAssertionType { get; set; }

    [FromForm(Name = "client_assertion")]
    public string? ClientAssertion { get; set; }
}
