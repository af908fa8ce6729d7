namespace Aldator.Modules.Abstractions
{
    public abstract class ApiProcessor<TSydavanObject>
    {
        public abstract TSydavanObject CreateObject(string moduleName, string objectId);
        public abstract NewObjectPolicy GetNewObjectPolicy(string moduleName, string objectId, TSydavanObject newObject);
    }
}
