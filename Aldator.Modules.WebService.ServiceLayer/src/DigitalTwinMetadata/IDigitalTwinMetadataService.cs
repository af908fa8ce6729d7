/*
 * Declares the contract for keeping descriptive metadata about a deployment's digital twins and
 * for linking object models to them. Reads and model linking each come in two overloads: one names
 * the deployment by user name and external deployment key, the other takes a Deployment entity
 * directly. Adding, updating and deleting metadata take only the user-name form. Reads return DTOs
 * rather than entities.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata;

using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

public interface IDigitalTwinMetadataService
{
    Task AddDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string digitalTwinName, string description);

    /// <summary>
    /// The current name comes before the description, and the new name comes last. All three are
    /// strings, so swapping their positions still compiles but passes the wrong values.
    /// </summary>
    Task UpdateDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string digitalTwinName, string description, string newDigitalTwinName);

    Task<DigitalTwinMetadataDTO> GetDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string digitalTwinName);

    Task<DigitalTwinMetadataDTO> GetDigitalTwinMetadataAsync(Deployment deployment, string digitalTwinName);

    Task<IEnumerable<DigitalTwinMetadataDTO>> GetAllDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey);

    Task<IEnumerable<DigitalTwinMetadataDTO>> GetAllDigitalTwinMetadataAsync(Deployment deployment);

    Task DeleteDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string digitalTwinName);
    
    /// <summary>
    /// Unlike the single delete, this takes no twin name, so it is addressed only by the user name
    /// and deployment key.
    /// </summary>
    Task DeleteAllDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey);

    Task AddObjectModelToDigitalTwin(
        string userName, ExternalDeploymentKey externalDeploymentKey,
        string digitalTwinName, string objectModelName);

    Task AddObjectModelToDigitalTwin(
        Deployment deployment, string digitalTwinName, string objectModelName);

    Task RemoveObjectModelFromDigitalTwin(
        string userName, ExternalDeploymentKey externalDeploymentKey,
        string digitalTwinName, string objectModelName);

    Task RemoveObjectModelFromDigitalTwin(
        Deployment deployment, string digitalTwinName, string objectModelName);
}
