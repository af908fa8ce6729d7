using Aldator.Client;
using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// A context containing state and methods that are useful when processing an individual API operation.
    /// </summary>
    public abstract class ApiProcessingContext<TSydavanObject>
    {
        /// <summary>
        /// Will send an alert to show a message in the UI.
        /// </summary>
        /// <param name="severity">The severity of the alert, which is indicated by color in the UI.</param>
        /// <param name="message">The message to show in the UI.</param>
        public abstract Task SendUIAlertAsync(UIAlertSeverity severity, string message);

        /// <summary>
        /// Gets the object connection for the current request
        /// </summary>
        /// <value>The connection.</value>
        public abstract GridConnection GridConnection { get; }

        /// <summary>
        /// Gets the cache instance that contains the object that is being processed by the operation.
        /// </summary>
        /// <value>The cache.</value>
        public abstract Cache<string, TSydavanObject> Cache { get; }

        /// <summary>
        /// Gets the name of the module that is processing this API call.
        /// </summary>
        public abstract string ModuleName { get; }

        /// <summary>
        /// Gets the ID of the logical data object that this API call pertains to.
        /// </summary>
        public abstract string ObjectId { get; }
    }
}
