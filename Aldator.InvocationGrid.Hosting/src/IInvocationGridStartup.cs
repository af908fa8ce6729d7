using Microsoft.Extensions.Logging;

using Aldator.Client;
using Aldator.Client.GridDeployment;

namespace Aldator.InvocationGrid.Hosting
{
    /// <summary>
    /// An interface to be implemented by user-defined IG startup class that facilitates the registration of invocation grid remote objects at IG startup.
    /// </summary>
    public interface IInvocationGridStartup
    {
        /// <summary>
        /// Called by the IG background service after it has connected to the store, to allow the user
        /// to do setup before the IG starts handling signals.
        /// </summary>
        /// <param name="gridConnection">The connection to the AldaTor store for the IG.</param>
        /// <param name="logger">The logger</param>
        /// <param name="startupParam">The startup parameter for the IG</param>
        /// <param name="igName">The name of the IG</param>
        void Configure(GridConnection gridConnection, ILogger logger, byte[] startupParam, string igName);
    }
}
