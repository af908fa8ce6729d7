using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Aldator.Modules.WebService.Api.Services;
using Aldator.Modules.WebService.ServiceLayer.Auth;

namespace Aldator.Modules.WebService.Api
{
    public class Program
    {
        /// <summary>
        /// The public key of the token signing certificate, trusted by the bearer token validation.
        /// </summary>
        public static JsonWebKey AldatorJwkFromSigningCert { get; private set; }

        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();

            var certificate = host.Services.GetRequiredService<IRsaKeyService>().Certificate;
            if (certificate != null)
            {
                AldatorJwkFromSigningCert = JwkHelper.CreateJwkFromCert(certificate);
            }

            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                })
                .UseWindowsService()
                .UseSystemd();
    }
}
