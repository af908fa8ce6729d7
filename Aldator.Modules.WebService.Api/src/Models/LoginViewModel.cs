/*
 * Carries the login form input plus the redirect URI and state to pass along.
 */
namespace Aldator.Modules.WebService.Api.Models
{
    public class LoginViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string RedirectUri { get; set; }
        public string State { get; set; }
    }
}
