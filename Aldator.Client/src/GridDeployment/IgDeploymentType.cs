namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// How the code of an <see cref="InvocationGrid"/> reaches the grid's hosts.
    /// </summary>
    public enum IgDeploymentType
    {
        /// <summary>
        /// A zip archive stored in the grid and unpacked by the service.
        /// </summary>
        ZipArchiveInService = 0,

        /// <summary>
        /// Code in a local development folder.
        /// </summary>
        LocalDevIG = 1,

        /// <summary>
        /// Code already installed on the hosts.
        /// </summary>
        Preinstalled = 2,

        /// <summary>
        /// A worker already running, attached to the grid.
        /// </summary>
        Attach = 3
    }

    /// <summary>
    /// Flags carried in an <see cref="InvocationGrid"/> descriptor's header.
    /// </summary>
    [System.Flags]
    internal enum IgFlags : uint
    {
        None = 0,
        SupportSimulation = 1
    }
}
