/*
 * Declares CRUD over IGLiveTracker items per deployment. It adds connection-string initialization,
 * registration of an async expiration callback, and a nullable GridConnection.
 */
using Aldator.Client;
using Aldator.Connectors.Common;

namespace Aldator.Modules.WebService.ServiceLayer.IGLiveTracking
{
    public interface IIGLiveTrackingService : IDeploymentCrudService<IGLiveTracker>
    {
        Task Initialize(string connectionString);
        void RegisterObjectExpirationEventHandler(Func<string, ExpirationType, Task<ObjectDisposition>> asyncCallback);
        GridConnection? GridConnection { get; }
    }
}
