using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Represents a type that can process messages. It must override <see cref="CreateObject"/> and
    /// <see cref="GetNewObjectPolicy(string, string, TSydavanObject)"/>.
    /// </summary>
    public abstract class MessageProcessor<TSydavanObject>
    {
        /// <summary>
        /// Message processing method that will be called to process messages sent from other logical objects,
        /// clients (e.g. the Aldator UI), or a remote call. If a logical object does not exist when this
        /// method is called the <see cref="CreateObject"/> method will be called to create the logical
        /// object and persist it.
        /// </summary>
        /// <param name="context">A <see cref="MessageProcessingContext"/> that contains state and methods that are
        /// useful for processing messages (e.g. access to the object cache).</param>
        /// <param name="sydavanObject">The logical data object that will be accessed when processing the message.</param>
        /// <param name="msgBytes">The message bytes that were received in the format the sender intended.</param>
        /// <returns>A task that will indicate what should be done with the logical data object after the method
        /// is complete.</returns>
        public abstract Task<ProcessingResult> ProcessMessageAsync(MessageProcessingContext<TSydavanObject> context, TSydavanObject sydavanObject, byte[] msgBytes);

        /// <summary>
        /// Method to create an object that will be the basis of various sydavanObject-based methods.
        /// You must override this in your subclass. Aldator will always create a dictionary internally
        /// regardless of what is returned here (if anything) so you should not allocate a dictionary here.
        /// </summary>
        /// <param name="moduleName">The name of the module that is associated with this call.</param>
        /// <param name="objectId">The key that is associated with this instance ID of this object.</param>
        /// <returns>A new object that should be used as the basis of a new instance.</returns>
        public abstract TSydavanObject CreateObject(string moduleName, string objectId);

        /// <summary>
        /// Method to determine the new object policy for a newly-created object. The policy is used to determine
        /// the duration of the object in memory and how long the object should stay in the cache if it is not accessed.
        /// </summary>
        /// <param name="moduleName">The name of the module that is associated with this call.</param>
        /// <param name="objectId">The key that is associated with this instance ID of this object.</param>
        /// <param name="newObject">The new object that is being created.</param>
        /// <returns>A <see cref="NewObjectPolicy"/> that describes the policy for this object.</returns>
        public abstract NewObjectPolicy GetNewObjectPolicy(string moduleName, string objectId, TSydavanObject newObject);
    }
}
