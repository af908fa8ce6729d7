namespace Aldator.Client.Config;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>
/// Holds installed parameters and computes gateway configs from the installed parameters, if they exist.
/// </summary>
internal class InstalledParams {
    /// <summary>
    /// Gets the return codes from the black box which can be used to throw specific exceptions.
    /// </summary>
    public static class BlackBoxReturnCodes {
        /// <summary>
        /// The black box returned gateway access information.
        /// </summary>
        public const int Success = 0;

        /// <summary>
        /// The black box had a service error.
        /// </summary>
        public const int ServiceError = 1;

        /// <summary>
        /// The black box had an error with the provided arguments.
        /// </summary>
        public const int ArgumentError = 2;

        /// <summary>
        /// The black box had an authorization error.
        /// </summary>
        public const int AuthorizationError = 3;

        /// <summary>
        /// The black box had a timeout error.
        /// </summary>
        public const int ServiceTimeoutError = 4;

        /// <summary>
        /// The black box indicated that the specified store does not exist.
        /// </summary>
        public const int StoreDoesNotExistError = 5;

        /// <summary>
        /// The black box could not load the required certificate.
        /// </summary>
        public const int UnableToLoadCertificate = 6;
    }

        private const int BLACK_BOX_PROCESS_TIMEOUT_MS = 15000; // 15 seconds is a reasonable amount of time to wait for the black box to respond when contacting a cloud provider for store information.

    private enum GatewayAccessMode
    {
        Private,
        Public,
        PublicSecure
    }

    private enum InstallationType
    {
        LocalClient,
        RemoteClient
    }

    // If installed parameters cannot be read or if this is a remote client and the black box program cannot be invoked
    // to get the gateway info, an exception is thrown.
    public static (IList<GatewayConfig> GatewayConfigs, bool IsSecureClientAccess, bool IsLocalAccess) GetGateways() {

        string installDir = GetParamsDir();
        InstallationType installType = GetInstallationType(installDir);
        switch (installType) {
            case InstallationType.LocalClient:
                ushort svrPort = GetLocalServerPort(installDir);
                return (new List<GatewayConfig> { new GatewayConfig { Host = "127.0.0.1", Port = svrPort } }, false, true);
            case InstallationType.RemoteClient:
                return GetRemoteClientGateways(installDir);
            default:
                throw new NotSupportedException("Unsupported installation type.");
        }         
    }

    public static string GetParamsDir() {
        // Use environment variable if set (preferred on all platforms), otherwise use platform-specific default (Registry on Windows, or default installation dir on Linux).
        var envInstDir = System.Environment.GetEnvironmentVariable("SYDAVAN_HOME");        
        string? installDir;
        if (!string.IsNullOrWhiteSpace(envInstDir)) {                        
            installDir = envInstDir;
        } else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            installDir = GetWindowsInstallationDir();
        } else {
            installDir = "/usr/local/sydavan";
        }
        if (!Directory.Exists(installDir)) {
            // Installation not found.
            throw new InvalidOperationException($"AldaTor StateServer installation directory does not exist.");
        }

        return installDir;
    }    

    private static string GetWindowsInstallationDir() {
        // Get the installation directory from the Windows registry.
        const string registryKeyPath = @"SOFTWARE\AldaTor_Software\StateServer";
        const string installPathValueName = "InstallPath";
        string? installDir = null;
        using var key = Registry.LocalMachine.OpenSubKey(registryKeyPath);
        if (key != null) {
            installDir = key.GetValue(installPathValueName) as string;            
        }

        if (string.IsNullOrWhiteSpace(installDir)) {
            throw new InvalidOperationException($"Could not find the AldaTor StateServer installation directory in the registry.");
        }

        return installDir;
    }

    private static IReadOnlyDictionary<string, string> ReadSydavanParams(string installDir) {

        // Read the sydavan_params.txt file from the installation directory.
        string filePath = Path.Combine(installDir, "sydavan_params.txt");        
        if (!File.Exists(filePath)) {
            throw new InvalidOperationException($"Could not find the sydavan_params.txt file in the AldaTor installation directory.");
        }

        string sydavanParamsText = File.ReadAllText(filePath);
        var paramDictionary = new Dictionary<string, string>(50, StringComparer.OrdinalIgnoreCase);
        using StringReader reader = new(sydavanParamsText);

        string? line;
        char[] whitespaceChars = [' ', '\t'];
        while ((line = reader.ReadLine()) != null) {
            var parts = line.Split(whitespaceChars, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2) {
                // Add parameter and value to the dictionary.
                paramDictionary[parts[0]] = parts[1];
            }
        }

        return paramDictionary;
    }

    public static ushort GetLocalServerPort(string installDir) {
        IReadOnlyDictionary<string, string> paramDictionary = ReadSydavanParams(installDir);

        if (!paramDictionary.TryGetValue("svr_port", out var serverPort)) {
            throw new InvalidOperationException("svr_port value not found in sydavan_params.txt");
        }

        if (!ushort.TryParse(serverPort.Trim(), out ushort port)) {
            throw new InvalidOperationException("Invalid svr_port value in sydavan_params.txt");
        }            
            
        return port;
    }

    private static (IList<GatewayConfig> GatewayConfigs, bool IsSecureClientAccess, bool IsLocalAccess) GetRemoteClientGateways(string installDir) {
                        
        (string ParamName, string ParamValue)[] lines = ReadSydavanClientParams(installDir).ToArray();
        List<GatewayConfig> gateways = new List<GatewayConfig>();
        bool isSecureClientAccess = false;
        string? selectedStore = null;
        var storeAccessLines = new List<string>();
        var gcpSafLines = new List<string>(1);
                
        foreach ((string paramName, string paramValue) in lines) {

            if (paramName.Equals("rem_gw", StringComparison.OrdinalIgnoreCase)) {
                var parts = paramValue.Split(',');
                if (parts.Length >= 4 && parts[0].Trim().Equals("__SYDAVAN_remote_client_access", StringComparison.Ordinal)) {
                    string hostName = parts[2].Trim();
                    if (ushort.TryParse(parts[3].Trim(), out ushort port)) {
                        gateways.Add(new GatewayConfig { Host = hostName, Port = port });
                    } else {
                        throw new ConfigurationErrorsException($"Invalid svr_port in sydavan_client_params.txt rem_gw parameter.");
                    }
                }
            } else if (paramName.Equals("use_secure_conn", StringComparison.OrdinalIgnoreCase)) {
                var parts = paramValue.Split(',');
                if (parts[0].Trim().Equals("__SYDAVAN_remote_client_access", StringComparison.Ordinal) && parts[1].Trim().Equals("1")) {
                    isSecureClientAccess = true;
                }
            } else if (paramName.Equals("selected_store", StringComparison.OrdinalIgnoreCase)) {                
                selectedStore = paramValue.Trim();
            } else if (paramName.Equals("store_access", StringComparison.OrdinalIgnoreCase)) {
                // Accumulate store_access lines to later process the selected one while ignoring other lines, including when no selected store is defined.
                storeAccessLines.Add(paramValue);
            } else if (paramName.Equals("gcp_saf", StringComparison.OrdinalIgnoreCase)) {
                // Accumulate gcp_saf lines to use the list file path for the selected store, if any.
                gcpSafLines.Add(paramValue);
            } 
        }

        if (!string.IsNullOrWhiteSpace(selectedStore)) {
            // If a selected store is specified, we must invoke the black box program to get the gateway info for the selected store.
            (gateways, isSecureClientAccess) = InvokeBlackBox(storeAccessLines, selectedStore, gcpSafLines, installDir);
        } else if (gateways.Count == 0) {
            throw new ConfigurationErrorsException("This remote client installation must be configured to connect to at least one gateway from the AldaTor cluster.");
        }

        return (gateways, isSecureClientAccess, false);
    }

    
    private static (List<GatewayConfig>, bool isSecureClientAccess) InvokeBlackBox(IList<string> storeAccessLines, string selectedStore, List<string> gcpSafLines, string installDir) {

        var gateways = new List<GatewayConfig>();
        string[]? selectedStoreLineTokens = null;
            
        foreach (string storeAccessLine in storeAccessLines) {
            var parts = storeAccessLine.Split(',');
            if (parts.Length != 0 && parts[0].Trim().Equals(selectedStore, StringComparison.OrdinalIgnoreCase)) {                
                selectedStoreLineTokens = parts;
            }
        }

        if (selectedStoreLineTokens == null) {
            throw new ConfigurationErrorsException($"Could not find store access line for selected store '{selectedStore}' in sydavan_client_params.txt.");
        }

        GatewayAccessMode gatewayAccessMode = GatewayAccessMode.Public; // default
        string modeTokenValue = selectedStoreLineTokens[1].Trim();
        switch (modeTokenValue) {
            case "private":
                gatewayAccessMode = GatewayAccessMode.Private;
                break;
            case "public":
                gatewayAccessMode = GatewayAccessMode.Public;
                break;
            case "public_secure":
                gatewayAccessMode = GatewayAccessMode.PublicSecure;
                break;
            default:
                throw new ConfigurationErrorsException($"Unsupported gateway access mode '{selectedStoreLineTokens[1]}' in store access line.");
        }
            
        string blackBoxProgram = Path.Combine(installDir, selectedStoreLineTokens[2].Trim());
        if (!File.Exists(blackBoxProgram)) {
            throw new ConfigurationErrorsException($"Could not find store access adapter at path '{blackBoxProgram}'.");
        }

        // Build the command line to invoke the black box program.
        string args;
        if (blackBoxProgram.EndsWith("sydavan_gcp_adapter.exe", StringComparison.OrdinalIgnoreCase)) {
            
            // Special case for GCP with list file.
            string? gcpListFile = null;
            foreach (string gcpSafLine in gcpSafLines) {
                var parts = gcpSafLine.Split(',');
                if (parts.Length != 0 && parts[0].Trim().Equals(selectedStore, StringComparison.OrdinalIgnoreCase)) {
                    gcpListFile = parts[1].Trim();
                }
            }
            string quotedEncodedListFile = InstalledParamsDecoder.Decode(selectedStore, 0, gcpListFile!.Trim());
            
            args = $"read_gateways {QuoteArgument(quotedEncodedListFile)} {QuoteArgument(selectedStoreLineTokens[5].Trim())} {QuoteArgument(selectedStore)}";
        } else {
            // AldaTor-managed stores on specific cloud providers: AWS, Azure, and GCP using static credentials.        
            string quotedEncodedLocator = InstalledParamsDecoder.Decode(selectedStore, 0, selectedStoreLineTokens[4].Trim());
            string quotedEncodedAuth = InstalledParamsDecoder.Decode(selectedStore, 1, selectedStoreLineTokens[5].Trim());
            string quotedEncodedCert = InstalledParamsDecoder.Decode(selectedStore, 2, selectedStoreLineTokens[6].Trim());

            args = $"read_gateways {QuoteArgument(quotedEncodedLocator)} {QuoteArgument(quotedEncodedAuth)} {QuoteArgument(quotedEncodedCert)} {QuoteArgument(selectedStore)}";
        }

        ProcessStartInfo psi = new ProcessStartInfo {
            FileName = blackBoxProgram,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using Process process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start store access adapter process.");

        // Start asynchronous reads immediately to avoid blocking on large outputs / deadlocks with redirected streams.
        var stdOutTask = Task.Run(process.StandardOutput.ReadToEndAsync);
        var stdErrTask = Task.Run(process.StandardError.ReadToEndAsync);

        // Wait for exit with a timeout - because the black box program might spawn child processes in a bad state, we want to 
        // avoid blocking forever on HasExited or WaitForExit.
        bool exited = process.WaitForExit(BLACK_BOX_PROCESS_TIMEOUT_MS);
        if (!exited) {
            // Try to kill the process if it is still running.
            try { 
                process.Kill(); 
            } catch { 
                // suppress
            }
            // Wait for the killed process to exit.
            process.WaitForExit();
            throw new TimeoutException("Store access adapter process timed out while contacting cloud provider for store information.");
        }

        try {
            // Wait for both reads to complete (process exited; streams should reach EOF quickly). 
            // Wrap in try/catch to avoid unobserved exceptions from the background tasks.
            Task.WhenAll(stdOutTask, stdErrTask).GetAwaiter().GetResult();
        } catch (System.Exception ex) {
            throw new InvalidOperationException($"Failed to read output from cloud adapter '{blackBoxProgram}': {ex.Message}", ex);
        }

        string stdOut = stdOutTask.Result ?? string.Empty;
        string stdErr = stdErrTask.Result ?? string.Empty;
                        
        switch (process.ExitCode) {
            case 2:
                throw new ConfigurationErrorsException($"Invalid arguments passed to store access adapter '{blackBoxProgram}'. Adapter output: {stdOut}");                            
            case 3:
                throw new ConfigurationErrorsException($"Authorization error when accessing cloud store '{selectedStore}'.  Adapter output: {stdOut}");
            case 5:
                throw new ConfigurationErrorsException($"The cloud store '{selectedStore}' does not exist.");
            case 6:
                throw new ConfigurationErrorsException($"Unable to load required certificate for accessing cloud store '{selectedStore}'. Adapter output: {stdOut}");
            case 0:
                using (StringReader reader = new(stdOut)) {
                    string? outLine;
                    while ((outLine = reader.ReadLine()) != null) {
                        var parts = outLine.Split(',');
                        if (parts.Length >= 6) {
                            GatewayConfig gatewayConfig = new() { 
                                Host = gatewayAccessMode == GatewayAccessMode.Private ? parts[4].Trim() : parts[1].Trim(),
                                Port = ushort.Parse(gatewayAccessMode == GatewayAccessMode.PublicSecure ? parts[2].Trim() : parts[5].Trim()) 
                            };
                            gateways.Add(gatewayConfig);
                        }
                    }
                }
            break;
            default:
                throw new ConfigurationErrorsException($"Store access adapter '{blackBoxProgram}' exited with code {process.ExitCode}. Adapter output: {stdOut} Error output: {stdErr}");
        }

        return (gateways, gatewayAccessMode == GatewayAccessMode.PublicSecure);             
    }

    // Quotes a command-line argument so that embedded quotes and trailing backslashes cannot split it.
    private static string QuoteArgument(string value) {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value) {
            if (ch == '\\') {
                backslashes++;
                continue;
            }
            sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(ch);
        }
        sb.Append('\\', backslashes * 2);
        return sb.Append('"').ToString();
    }

    private static IList<(string ParamName, string ParamValue)> ReadSydavanClientParams(string installDir) {
        // Read the sydavan_client_params.txt file from the installation directory.
        string filePath = Path.Combine(installDir, "sydavan_client_params.txt");
        if (!File.Exists(filePath)) {
            throw new ConfigurationErrorsException($"Could not find the sydavan_client_params.txt file in the AldaTor installation directory.");
        }

        string paramsText = File.ReadAllText(filePath);

        var paramsList = new List<(string, string)>();
        using StringReader reader = new(paramsText);

        string? line;
        char[] whitespaceChars = [' ', '\t'];
        while ((line = reader.ReadLine()) != null) {
            int whitespaceIndex = line.IndexOfAny(whitespaceChars);
            if (whitespaceIndex > 0) {
                // Add parameter and value to the list.
                string paramName = line.Substring(0, whitespaceIndex);
                string paramValue = line.Substring(whitespaceIndex).TrimStart(whitespaceChars); // Trim leading whitespace
                paramsList.Add((paramName, paramValue));
            }
        }

        return paramsList;
    }

    private static InstallationType GetInstallationType(string installDir) {
        string localClientParamsFile = Path.Combine(installDir, "sydavan_params.txt");
        string remoteClientParamsFile = Path.Combine(installDir, "sydavan_client_params.txt");

        // First check if this is a local client installation, then check for remote client installation.
        if (File.Exists(localClientParamsFile)) {
            return InstallationType.LocalClient;
        } else if (File.Exists(remoteClientParamsFile)) {
            return InstallationType.RemoteClient;
        } else {
            throw new InvalidOperationException("Could not determine AldaTor StateServer installation type. Neither sydavan_params.txt nor sydavan_client_params.txt was found.");
        }        
    }
}
