namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Represents a type that can process API calls. It must override <see cref="CreateObject"/> and
    /// <see cref="GetNewObjectPolicy(string, string, TSydavanObject)"/>.
    /// </summary>
    public abstract class ApiProcessor<TSydavanObject>
    {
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
