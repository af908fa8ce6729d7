/*
 * Reports whether the process runs in a container: true when DOTNET_RUNNING_IN_CONTAINER is
 * exactly "true" (case-sensitive) or the /.dockerenv file exists.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.IO;

namespace Aldator.Modules.WebService.Api
{
    public static class HostEnvironmentExtensions
    {
        public static bool IsDocker(this IHostEnvironment environment)
        {
            if (string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true"))
                return true;

            if (File.Exists("/.dockerenv"))
                return true;

            return false;
        }
    }
}
