/*
 * Passes grid events from InvocationGridService to user code through process-wide static events.
 * User code subscribes to MetadataSignaled, RunSimulation, RekeySimulation, StartRecording or
 * StopRecording. The service calls the matching internal Handle method, which raises the event
 * synchronously on the calling thread. Metadata signals get a new SignalEventArgs carrying the
 * host lifetime, grid id, name and logger, while the other events pass the incoming arguments
 * through unchanged. Raising an event with no subscribers does nothing.
 */
using System;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Aldator.Client.GridDeployment;

namespace Aldator.InvocationGrid.Hosting
{
    /// <summary>
    /// Represents the arguments for events raised by an InvocationGrid in response to signals.
    /// </summary>
    public class SignalEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the host application lifetime object.
        /// </summary>
        public IHostApplicationLifetime HostApplicationLifetime { get; }

        /// <summary>
        /// Gets the ID of the InvocationGrid receiving the signal.
        /// </summary>
        public uint InvocationGridId { get; }

        /// <summary>
        /// Gets the name of the InvocationGrid receiving the signal.
        /// </summary>
        public string InvocationGridName { get; }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalEventArgs" /> class.
        /// </summary>
        /// <param name="hostApplicationLifetime">The host application lifetime object</param>
        /// <param name="igId">The ID of the InvocationGrid receiving the signal</param>
        /// <param name="igName">The name of the InvocationGrid receiving the signal</param>
        /// <param name="logger">The logger</param>
        internal SignalEventArgs(IHostApplicationLifetime hostApplicationLifetime, uint igId, string igName, ILogger logger)
        {
            // The four values are stored as given, without null checks; because the constructor is
            // internal, only this assembly can create these arguments.
            HostApplicationLifetime = hostApplicationLifetime;
            InvocationGridId = igId;
            InvocationGridName = igName;
            Logger = logger;
        }
    }

    /// <summary>
    /// Provides mechanisms to hook into InvocationGrid signals.
    /// </summary>
    public static class InvocationGridSignals
    {
        /// <summary>
        /// An event that the user can subscribe to that will be signaled when the IG receives
        /// a signal to reload its metadata.
        /// </summary>
        public static event EventHandler<SignalEventArgs> MetadataSignaled;

        /// <summary>
        /// An event that the user can subscribe to that will be signaled when the IG receives
        /// a simulation signal.
        /// </summary>
        public static event EventHandler<RunSimulationEventArgs> RunSimulation;

        /// <summary>
        /// An event that the user can subscribe to that will be signaled when the IG receives
        /// a simulation rekey signal.
        /// </summary>
        public static event EventHandler<EventArgs> RekeySimulation;

        /// <summary>
        /// An event that the user can subscribe to that will be signaled when the IG receives
        /// a start recording signal.
        /// </summary>
        public static event EventHandler<EventArgs> StartRecording;

        /// <summary>
        /// An event that the user can subscribe to that will be signaled when the IG receives
        /// a stop recording signal.
        /// </summary>
        public static event EventHandler<EventArgs> StopRecording;

        internal static void HandleMetaSignal(InvocationGridService igService, IHostApplicationLifetime hostApplicationLifetime, uint igId, string igName, ILogger logger)
        {
            var args = new SignalEventArgs(hostApplicationLifetime, igId, igName, logger);
            // The null-conditional invoke reads the event once, so raising it with no subscribers
            // does nothing. Handlers run one after another on the calling thread, and an exception
            // from one skips the remaining handlers and propagates back into the service's event
            // handler.
            MetadataSignaled?.Invoke(igService, args);
        }

        internal static void HandleRunSimulation(object sender, RunSimulationEventArgs e)
        {
            // sender is whatever the service passes, which is the service instance rather than the
            // grid event listener.
            RunSimulation?.Invoke(sender, e);
        }

        internal static void HandleRekeySimulation(object sender, EventArgs e)
        {
            // Because these events are static, a subscription lasts for the life of the process
            // and is shared by every service instance; handlers stay attached until they are
            // removed explicitly.
            RekeySimulation?.Invoke(sender, e);
        }

        internal static void HandleStartRecording(object sender, EventArgs e)
        {
            // Recording start and stop are raised through separate events, so a subscriber that
            // needs both must attach to each one.
            StartRecording?.Invoke(sender, e);
        }

        internal static void HandleStopRecording(object sender, EventArgs e)
        {
            StopRecording?.Invoke(sender, e);
        }
    }
}
