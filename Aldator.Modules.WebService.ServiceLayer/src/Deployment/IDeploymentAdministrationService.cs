using System.Threading.Tasks;
namespace Aldator.Modules.WebService.ServiceLayer.Deployment;

public interface IDeploymentAdministrationService
{
    // This function is used whenever the deployment components must be verified and resynced between
    // the DB and the backing store
    Task ValidateAndResyncDeploymentComponents(string userName, ExternalDeploymentKey externalDeploymentKey);
}
