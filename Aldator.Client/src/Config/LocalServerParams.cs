/*
 * Resolves the server's installation directory and parses the sydavan_params.txt found there into a
 * key/value table. Read tries the SYDAVAN_HOME variable first. Only when that is blank does it fall
 * back: on Windows to the registry through GetWindowsInstallationDir, elsewhere to a fixed path.
 * Whichever directory is chosen is then checked for existence. A missing directory, file or
 * registry value ends in InvalidOperationException rather than an empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32;

namespace Aldator.Client.Config
{
    internal class LocalServerParams
    {
        // the installation directory of the StateServer, located through an environment variable,
        // on Windows in the registry, or a fixed default directory on other platforms
        public static IReadOnlyDictionary<string, string> Read()
        {
            // A whitespace-only value counts as unset, so the platform lookup runs instead.
            string installationDir = Environment.GetEnvironmentVariable("SYDAVAN_HOME");
            if (string.IsNullOrWhiteSpace(installationDir))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    installationDir = GetWindowsInstallationDir();
                }
                else
                {
                    installationDir = "/usr/local/sydavan";
                }
            }

            // A wrong SYDAVAN_HOME fails here, because there is no fallback to the registry or the
            // default path.
            if (!Directory.Exists(installationDir))
            {
                throw new InvalidOperationException("AldaTor StateServer installation directory does not exist.");
            }

            string filePath = Path.Combine(installationDir, "sydavan_params.txt");
            if (!File.Exists(filePath))
            {
                throw new InvalidOperationException("Could not find the sydavan_params.txt file in the AldaTor installation directory.");
            }

            string lines = File.ReadAllText(filePath);
            var result = new Dictionary<string, string>(50, StringComparer.OrdinalIgnoreCase);
            using (var sr = new StringReader(lines))
            {
                string line;
                var separators = new char[] { ' ', '\t' };
                while ((line = sr.ReadLine()) != null)
                {
                    // Splits on runs of spaces and tabs, so "port  721" yields two tokens and is
                    // kept, while blank lines and "a b c" are skipped; a repeated key keeps its
                    // last value.
                    string[] kvPair = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    if (kvPair.Length == 2)
                    {
                        result[kvPair[0]] = kvPair[1];
                    }
                }
            }

            return result;
        }

        private static string GetWindowsInstallationDir()
        {
            string registryPath = @"SOFTWARE\AldaTor_Software\StateServer";
            string valueName = "InstallPath";
            string installPath = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (key != null)
                {
                    // A non-string registry value becomes null and so reaches the throw below.
                    installPath = key.GetValue(valueName) as string;
                }
            }

            if (string.IsNullOrWhiteSpace(installPath))
            {
                throw new InvalidOperationException("Could not find the AldaTor StateServer installation directory in the registry.");
            }

            return installPath;
        }
    }
}
