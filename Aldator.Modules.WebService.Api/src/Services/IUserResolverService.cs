using System.Security.Claims;

namespace Aldator.Modules.WebService.Api.Services
{
    /// <summary>
    /// Resolves the user of the current request.
    /// </summary>
    public interface IUserResolverService
    {
        ClaimsPrincipal User { get; }
    }
}
