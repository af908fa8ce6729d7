/*
 * Abstract context for processing a message about one object of type TSydavanObject, exposing the
 * module name and object id, messaging to other modules' objects, UI alerts, the grid connection
 * and a string-keyed object cache.
 */
using Aldator.Client;
using System;
using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    public abstract class MessageProcessingContext<TSydavanObject>
    {
        public abstract string ModuleName { get; }
        public abstract string ObjectId { get; }
        /// <summary>
        /// A null timeout leaves the wait to the implementation.
        /// </summary>
        public abstract Task SendMessageAsync(string moduleName, string objectId, byte[] message, TimeSpan? timeout = null);

        public abstract Task SendUIAlertAsync(UIAlertSeverity severity, string message);

        public abstract GridConnection GridConnection { get; }

        public abstract Cache<string, TSydavanObject> Cache { get; }
    }
}
