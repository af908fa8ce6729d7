/*
 * Ends the process with a fixed exit code so that an outside service manager can start it again,
 * and records why. The first RequestRestart call wins through an atomic compare-and-swap on
 * _restartRequested, and later calls only log and return. The reason is stored and logged before
 * Environment.Exit, so IsRestartPending and RestartReason reflect the request while shutdown runs.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Aldator.Modules.WebService.ServiceLayer.Database;

public class ApplicationRestartCoordinator : IApplicationRestartCoordinator
{
    /// <summary>
    /// The same value is used on every platform. On systems other than Windows and Linux nothing is
    /// logged, but the process still exits with this code.
    /// </summary>
    private const int RestartExitCode = 75;
    private readonly ILogger<ApplicationRestartCoordinator> _logger;
    /// <summary>
    /// 0 means no request has been made, and 1 means one has been accepted. It is never reset back
    /// to 0.
    /// </summary>
    private int _restartRequested;
    private ApplicationRestartReason? _restartReason;

    public ApplicationRestartCoordinator(ILogger<ApplicationRestartCoordinator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The volatile read lets other threads see the flag that the Interlocked call set.
    /// </summary>
    public bool IsRestartPending => Volatile.Read(ref _restartRequested) == 1;

    public ApplicationRestartReason? RestartReason => _restartReason;

    public void RequestRestart(ApplicationRestartReason reason)
    {
        if (Interlocked.CompareExchange(ref _restartRequested, 1, 0) != 0)
        {
            _logger.LogDebug("Application restart was already requested. Ignoring additional request with reason {RestartReason}.", reason);
            return;
        }

        _restartReason = reason;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.LogInformation(
                "Stopping the process to request a Windows service restart. Reason: {Reason}; exit code: {ExitCode}.",
                reason,
                RestartExitCode);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            _logger.LogInformation(
                "Stopping the process to request a systemd service restart. Reason: {Reason}; exit code: {ExitCode}.",
                reason,
                RestartExitCode);
        }

        // Environment.Exit does not return, so code after a winning RequestRestart call never
        // runs.
        Environment.Exit(RestartExitCode);
    }
}
