/*
 * Adapts the IServiceEventLogger interface to the ILogger injected through the primary
 * constructor. Info, Warning, Error and Critical map one-to-one onto LogInformation, LogWarning,
 * LogError and LogCritical. The class adds nothing of its own: category, filtering and output all
 * come from the logging configuration, and it keeps no state beyond the injected logger.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Aldator.Modules.WebService.Api.Services
{
    /// <summary>
    /// A logger for service events.
    /// </summary>
    /// <param name="logger"></param>
    public sealed class ServiceEventLogger(ILogger<ServiceEventLogger> logger) : IServiceEventLogger
    {
        /// <summary>
        /// The name of the event source.
        /// </summary>
        public static string EventSourceName = "AldaTor Active Caching Web Service";
        private readonly ILogger<ServiceEventLogger> _logger = logger;

        /// <summary>
        /// Logs a message with an info level.
        /// </summary>
        /// <param name="message">The info message.</param>
        /// <param name="args">Arguments for a formatted message.</param>
        public void Info(string message, params object[] args)
        {
            // The message is a message template, not a format string. Its placeholders are filled
            // by position from args, so Info("Loaded {Count} rules", 3) logs "Loaded 3 rules" and
            // also records Count as a structured property.
            _logger.LogInformation(message, args);
        }

        /// <summary>
        /// Logs a message with a warning level.
        /// </summary>
        /// <param name="message">The warning message.</param>
        /// <param name="args">Arguments for a formatted message.</param>
        public void Warning(string message, params object[] args)
        {
            _logger.LogWarning(message, args);
        }

        /// <summary>
        /// Logs a message with an error level.
        /// </summary>
        /// <param name="ex">The exception that caused the error, if there was one.</param>
        /// <param name="message">The error message.</param>
        /// <param name="args">Arguments for a formatted message.</param>
        public void Error(Exception ex, string message, params object[] args)
        {
            // The exception may be null when there is none; otherwise it is attached to the entry
            // for the logging provider to render.
            _logger.LogError(ex, message, args);
        }

        /// <summary>
        /// Logs a message with a critical level.
        /// </summary>
        /// <param name="ex">The exception that caused the error., if there was one.</param>
        /// <param name="message">The critical message.</param>
        /// <param name="args">Arguments for a formatted message.</param>
        public void Critical(Exception ex, string message, params object[] args)
        {
            _logger.LogCritical(ex, message, args);
        }
    }
}
