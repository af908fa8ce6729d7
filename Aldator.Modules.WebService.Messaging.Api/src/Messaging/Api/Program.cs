/*
 * Builds and runs the web host for the messaging API, with Startup supplying the services and
 * pipeline. While configuring Kestrel it reads the Kestrel:Endpoints:Https:Certificate section and
 * registers an HTTPS default that loads the server certificate either from the Windows
 * LocalMachine personal store by thumbprint or from a file relative to the content root. It throws
 * when the chosen source cannot supply a certificate. Outside development and outside containers
 * it layers an OS-specific settings file, environment variables and command-line arguments on top
 * of the default configuration. IsDocker detects the container case, and the host can also run as
 * a Windows service or under systemd.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Aldator.Modules.WebService.Messaging.Api
{
    public class AuthenticationOptions
    {
        public bool RequireApiKey { get; set; }
        public string DefaultAldatorConnectionString { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.ConfigureKestrel((context, options) =>
                    {
                        Serilog.ILogger logger = Log.ForContext<Startup>();

                        // Settings are read here, once per Kestrel configuration, and the HTTPS
                        // delegate below captures these local values.
                        var certSection = context.Configuration.GetSection("Kestrel:Endpoints:Https:Certificate");

                        // Reading the certificate configurations from appsettings
                        var certSource = certSection.GetValue<string>("CertSource") ?? "File"; // default to File
                        var certThumbprint = certSection.GetValue<string>("CertThumbprint");
                        var certRelativePath = certSection.GetValue<string>("CertPath");
                        // CertPath is resolved against the content root, and Path.Combine returns
                        // CertPath unchanged when it is already absolute; a missing or empty
                        // CertPath leaves certPath null, which makes file mode throw below.
                        var certPath = string.IsNullOrEmpty(certRelativePath)
                            ? null
                            : Path.Combine(context.HostingEnvironment.ContentRootPath ?? "", certRelativePath);
                        var certPassword = certSection.GetValue<string>("CertPassword");

                        // Take the password from env variable 
                        if (!string.IsNullOrEmpty(certPassword) && certPassword.StartsWith("env:"))
                        {
                            // A value such as "env:CERT_PASSWORD" names an environment variable:
                            // the four-character prefix is stripped and the variable's value
                            // replaces the password, or null if the variable is not set.
                            string variableName = certPassword.Substring(4);
                            certPassword = Environment.GetEnvironmentVariable(variableName);
                        }

                        // Only "Store", in any letter case, selects the certificate store, and
                        // every other CertSource value, including a misspelled one, uses file
                        // mode. The delegate runs when Kestrel sets up HTTPS endpoints, so the
                        // exceptions below are raised then rather than while the settings are
                        // read.
                        options.ConfigureHttpsDefaults(httpsOptions =>
                        {
                            // Loading certificate from two possible sources: [File] and [Store]

                            if (certSource.Equals("Store", StringComparison.OrdinalIgnoreCase))
                            {
                                // 1. Get certificate from the Windows certificate store
                                if (OperatingSystem.IsWindows())
                                {
                                    if (!string.IsNullOrEmpty(certThumbprint))
                                    {
                                        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                                        {
                                            // The search below uses validOnly: true, so it returns
                                            // only certificates that pass chain validation, and an
                                            // expired or untrusted certificate with the right
                                            // thumbprint ends in the not-found exception.
                                            store.Open(OpenFlags.ReadOnly);

                                            // The thumbprint may come separated by white spaces,
                                            // like this for example: "6A A1 DD 93 9C 01 0A 0F C4 93 2A 14 D5 12 72 AE 04 A8 3C 5A".
                                            // "FindByThumbprint" needs it without spaces and in upper case,
                                            // otherwise it returns an empty list.
                                            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint.Replace(" ", "").ToUpperInvariant(), validOnly: true);

                                            // If the certificates is found then assign it to serverCert
                                            if (certificates.Count > 0)
                                            {
                                                // When several certificates match, the first one
                                                // found is used.
                                                httpsOptions.ServerCertificate = certificates[0];

                                                logger.Information("Loaded certificate from Windows store: '" + certThumbprint + "'");

                                            }
                                            else
                                            {
                                                throw new InvalidOperationException("Certificate with thumbprint '" + certThumbprint + "' not found.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException("Certificate is configured to use a Windows certificate store, but the thumbprint is not specified.");
                                    }
                                }
                                else throw new PlatformNotSupportedException("Certificate Store is only available on Windows.");
                            }
                            else
                            {
                                // 2. Get certificate from the local file system (file mode)
                                if (!string.IsNullOrWhiteSpace(certPath))
                                {
                                    logger.Debug("cert path: " + certPath);

                                    // The password may be null here when the setting is absent or
                                    // when the named environment variable is not set.
                                    httpsOptions.ServerCertificate = new X509Certificate2(certPath, certPassword);

                                    logger.Information("Loaded certificate from file: " + certPath);


                                }
                                else
                                {
                                    throw new InvalidOperationException("No certificate configuration found.");
                                }
                            }
                        });

                    });
                    
                    // Later configuration sources override earlier ones, so adding environment
                    // variables and command-line arguments again after the OS-specific file keeps
                    // them above it. In development or in a container none of these sources are
                    // added, and the default builder's order stands.
                    webBuilder.ConfigureAppConfiguration((context, config) =>
                    {
                        if (!context.HostingEnvironment.IsDevelopment() && !IsDocker(context.HostingEnvironment))
                        {
                            // Only Windows and Linux get an extra settings file; on other
                            // platforms just the environment and command-line sources are added
                            // again.
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                config.AddJsonFile("appsettings.windows.json", optional: true, reloadOnChange: true);
                            }
                            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                            {
                                config.AddJsonFile("appsettings.linux.json", optional: true, reloadOnChange: true);
                            }

                            config.AddEnvironmentVariables();
                            if (args != null)
                            {
                                config.AddCommandLine(args);
                            }
                        }
                    });
                    

                    webBuilder.UseStartup<Startup>();
                }).UseDefaultServiceProvider((context, options) =>
                {
                    // Scope validation runs only in development, while ValidateOnBuild makes Build
                    // fail in every environment when a registered service's dependencies cannot be
                    // resolved.
                    options.ValidateScopes = context.HostingEnvironment.IsDevelopment();
                    options.ValidateOnBuild = true;
                })
                .UseWindowsService()
                .UseSystemd();


        /// <summary>
        /// Extension on IHostEnvironment that decides from process state alone: either
        /// DOTNET_RUNNING_IN_CONTAINER equals "true" exactly, in that case, or a /.dockerenv file
        /// exists at the filesystem root.
        /// </summary>
        public static bool IsDocker(this IHostEnvironment environment)
        {
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                return true;
            }
            // Else check if the app is actually running in Docker
            else if (File.Exists("/.dockerenv"))
            {
                return true;
            }
            return false;
        }

    }
}
