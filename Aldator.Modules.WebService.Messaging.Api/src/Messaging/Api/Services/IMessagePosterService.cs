/*
 * Declares asynchronous operations to post a payload to a model instance, fetch messages for it
 * and acknowledge receiving them, each addressed by connection string, model name and instance id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.Messaging.Api.Services
{
    public interface IMessagePosterService
    {

        Task<SendingResult> SendAsync(string connectionString, string modelName, string instanceId, byte[] payload);
        Task<IEnumerable<DataSourceMessage>> GetMessagesAsync(string connectionString, string modelName, string instanceId);
        Task<bool> AcknowledgeReceptionOfMessagesAsync(string connectionString, string modelName, string instanceId);
    }
}
