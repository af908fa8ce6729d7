using System.Security.Claims;

namespace Aldator.Modules.WebService.Api.Services
{
    /// <summary>
    /// Resolves user based on an faked claims identity
    /// </summary>
    class DevUserResolverService : IUserResolverService
    {
        private readonly ClaimsPrincipal _fakePrincipal;

        public DevUserResolverService(ClaimsIdentity fakeIdentity)
        {
            _fakePrincipal = new ClaimsPrincipal(fakeIdentity);
        }

        public ClaimsPrincipal User => _fakePrincipal;
    }
}
