/*
 * Holds the JSON body posted to the password reset endpoint: the user, the reset code the
 * identity store issued, and the new password.
 */
namespace Aldator.Modules.WebService.Api.Services;

public class ResetPasswordRequest
{
    public string? UserId { get; set; }

    public string? Code { get; set; }

    public string? Password { get; set; }
}
