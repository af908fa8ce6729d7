using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    public abstract class MessageProcessor<TSydavanObject>
    {
        public abstract Task<ProcessingResult> ProcessMessageAsync(MessageProcessingContext<TSydavanObject> context, TSydavanObject sydavanObject, byte[] msgBytes);
        public abstract TSydavanObject CreateObject(string moduleName, string objectId);
        public abstract NewObjectPolicy GetNewObjectPolicy(string moduleName, string objectId, TSydavanObject newObject);
    }
}
