/*
 * Defines the storage hooks a module supplies so the grid can fetch, write and erase object state
 * keyed by instance ID. The derived class passes its module name to the protected constructor,
 * which keeps it for subclasses to read. InitializeAsync runs once on each grid node at startup.
 * Load, save and delete are then called per instance, and LoadAsync returns a null result to
 * signal that nothing is stored for that ID.
 */
using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Provides an abstract API for implementing a persistence provider, which is capable of loading and saving to a persistent media
    /// that is used to store and retrieve object state.
    /// </summary>
    /// <typeparam name="TSydavanObject"></typeparam>
    public abstract class PersistenceProvider<TSydavanObject>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PersistenceProvider"/> class.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        protected PersistenceProvider(string moduleName)
        {
            // ModuleName has no setter, so this value is fixed for the provider's lifetime. It is
            // stored without a null or empty check, so subclasses see exactly what the derived
            // constructor passed.
            ModuleName = moduleName;
        }

        /// <summary>
        /// Gets the name of the module.
        /// </summary>
        /// <value>Name of the module.</value>
        protected string ModuleName { get; }

        /// <summary>
        /// Method that is called when the grid first starts on each grid node.
        /// </summary>
        /// <returns>An awaitable task.</returns>
        public abstract Task InitializeAsync();

        /// <summary>
        /// Method that is called when the grid needs to load an object from a persistence store. If no object
        /// is present in the persistence store with this instance ID, a task with a null result should be returned.
        /// </summary>
        /// <param name="instanceId">Identifies the instance</param>
        /// <returns>An awaitable task.</returns>
        public abstract Task<TSydavanObject?> LoadAsync(string instanceId);

        /// <summary>
        /// Method that is called when the value in the cache should be saved to a persistence store.
        /// </summary>
        /// <param name="instanceId">Identifies the instance.</param> 
        /// <param name="sydavanObject">Value to be saved.</param>
        /// <returns>An awaitable task.</returns>
        public abstract Task SaveAsync(string instanceId, TSydavanObject sydavanObject);

        /// <summary>
        /// Method that is called when a value should be deleted from the persistence store. Note that in a
        /// persistence provider that does not require explicit deletions, there is no need to implement
        /// this method.
        /// </summary>
        /// <param name="instanceId">Identifies the instance.</param> 
        public abstract Task DeleteAsync(string instanceId);
    }
}
