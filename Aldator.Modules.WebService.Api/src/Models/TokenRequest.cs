/*
 * Binds a form-encoded token request: each property is filled from the form field named in its
 * FromForm attribute, such as grant_type or code_verifier, and fields not sent stay null.
 */
using Microsoft.AspNetCore.Mvc;

namespace Aldator.Modules.WebService.Api.Models
{
    public class TokenRequest
    {
        [FromForm(Name = "grant_type")]
        public string GrantType { get; set; }

        [FromForm(Name = "client_id")]
        public string ClientId { get; set; }

        [FromForm(Name = "code")]
        public string Code { get; set; }

        [FromForm(Name = "redirect_uri")]
        public string RedirectUri { get; set; }

        [FromForm(Name = "code_verifier")]
        public string CodeVerifier { get; set; }

        [FromForm(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [FromForm(Name = "scope")]
        public string Scope { get; set; }
    }
}
