using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    public abstract class PersistenceProvider<TSydavanObject>
    {
        protected string ModuleName { get; } 

        protected PersistenceProvider(string moduleName)
        {
            ModuleName = moduleName;
        }

        public abstract Task InitializeAsync();
        public abstract Task<TSydavanObject?> LoadAsync(string instanceId);
        public abstract Task SaveAsync(string instanceId, TSydavanObject sydavanObject);
        public abstract Task DeleteAsync(string instanceId);
    }
}
