using Aldator.Client;
using System;
using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// A context containing state and methods that are useful when processing a message.
    /// </summary>
    public abstract class MessageProcessingContext<TSydavanObject>
    {
        /// <summary>
        /// Will send a message to the module on the given logical object ID.
        /// </summary>
        /// <param name="moduleName">The name of the module that should receive the message. The module must exist on the
        /// grid.</param>
        /// <param name="objectId">The logical ID of the object. If this object does not exist then the current
        /// object creation policy will be used to create a new object if necessary.</param>
        /// <param name="message">The message to send to the module.</param>
        /// <param name="timeout">The maximum amount of time to wait before timing out the message.</param>
        public abstract Task SendMessageAsync(string moduleName, string objectId, byte[] message, TimeSpan? timeout = default);

        /// <summary>
        /// Will send an alert to show a message in the UI.
        /// </summary>
        /// <param name="severity">The severity of the alert, which is indicated by color in the UI.</param>
        /// <param name="message">The message to show in the UI.</param>
        public abstract Task SendUIAlertAsync(UIAlertSeverity severity, string message);

        /// <summary>
        /// Gets the object connection for the current message processor.
        /// </summary>
        /// <value>The connection.</value>
        public abstract GridConnection GridConnection { get; }

        /// <summary>
        /// Gets the cache instance that contains the object that is being processed by the message processor.
        /// </summary>
        /// <value>The cache.</value>
        public abstract Cache<string, TSydavanObject> Cache { get; }

        /// <summary>
        /// Gets the name of the module that is processing this message.
        /// </summary>
        public abstract string ModuleName { get; }

        /// <summary>
        /// Gets the ID of the logical data object that this message pertains to.
        /// </summary>
        public abstract string ObjectId { get; }
    }
}
