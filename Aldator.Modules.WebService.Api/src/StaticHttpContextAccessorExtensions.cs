/*
 * Registers the shared static accessor as the IHttpContextAccessor singleton, so injected code and
 * static code see the same instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Aldator.Modules.WebService.Api
{
    public static class StaticHttpContextAccessorExtensions
    {
        public static void AddStaticHttpContextAccessor(this IServiceCollection services)
        {
            services.AddSingleton(StaticHttpContextAccessor.Instance);
        }
    }
}
