/*
 * Supplies the current request's user by reading the injected HTTP context accessor on each
 * access; the result is null when no request is active.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Aldator.Modules.WebService.Api.Services
{
    public class UserResolverService : IUserResolverService
    {
        private readonly IHttpContextAccessor _context;

        public UserResolverService(IHttpContextAccessor context)
        {
            _context = context;
        }

        public ClaimsPrincipal User => _context.HttpContext?.User;
    }
}
