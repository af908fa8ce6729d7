/*
 * A hosted service that takes an IStoreCheckerService through its constructor. Its start and stop
 * methods both finish at once without calling that service.
 */
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.StoreChecker
{
    public class StoreCheckerInitializer : IHostedService
    {
        private readonly IStoreCheckerService _service;

        public StoreCheckerInitializer(IStoreCheckerService service)
        {
            _service = service;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Returning a completed task means host startup does not wait here.
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
