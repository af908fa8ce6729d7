/*
 * Defines the abstract base for sources of bootstrap gateways for one named store: the constructor
 * fixes the store name, and subclasses implement GetAsync to supply the gateways asynchronously,
 * typically using that name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Client
{
    /// <summary>
    /// Provides bootstrap gateways used when new client connections are established.
    /// </summary>
    public abstract class BootstrapGatewayProvider
    {
        /// <summary>
        /// Gets the name of the store.
        /// </summary>
        /// <value>
        /// The name of the store.
        /// </value>
        public string AldatorStoreName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BootstrapGatewayProvider"/> class.
        /// </summary>
        /// <param name="aldatorStoreName">Name of the Aldator backing store.</param>
        public BootstrapGatewayProvider(string aldatorStoreName)
        {
            // A null name throws ArgumentNullException, but an empty string is accepted; the
            // private setter keeps the name unchanged after construction.
            AldatorStoreName = aldatorStoreName ?? throw new ArgumentNullException(nameof(aldatorStoreName));
        }

        /// <summary>
        /// Gets the bootstrap gateways asynchronously.
        /// </summary>
        /// <returns>A <see cref="Task{T}"/> representing the bootstrap gateways.</returns>
        public abstract Task<IEnumerable<BootstrapGateway>> GetAsync();
    }
}
