namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// Configuration options for an <see cref="InvocationGrid"/>.
    /// </summary>
    public class InvocationGridOptions
    {
        /// <summary>
        /// When true, enables the <see cref="InvocationGrid"/> to participate in a simulation environment.
        /// </summary>
        public bool EnableSimulationSupport { get; set; } = false;

        /// <summary>
        /// Default configuration options for an <see cref="InvocationGrid"/>.
        /// </summary>
        public static readonly InvocationGridOptions Default = new InvocationGridOptions();
    }
}
