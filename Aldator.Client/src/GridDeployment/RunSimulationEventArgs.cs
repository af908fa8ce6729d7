using System;
using System.ComponentModel;

namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// RunSimulation event data containing
    /// 
    /// How long the next iteration of simulation should last in simulation-time
    /// What the current timestamp is in simulation-time
    /// Information about the event that triggered this call
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RunSimulationEventArgs : EventArgs
    {
        /// <summary>
        /// The base amount of time for a simulation iteration as defined in the <see cref="InvocationGridExtensions.BeginSimulation(InvocationGrid,uint)" />.
        /// </summary>
        public uint SimulationIterationSizeMS { get; internal set; }

        /// <summary>
        /// The current simulation time as defined in the <see cref="InvocationGridExtensions.BeginSimulation(InvocationGrid,uint)" />.
        /// </summary>
        public ulong SimulationTime { get; internal set; }

        /// <summary>
        /// The simulation flags which may specify additional instructions to the SOGA.
        /// </summary>
        public uint SimulationFlags { get; internal set; }
    }
}
