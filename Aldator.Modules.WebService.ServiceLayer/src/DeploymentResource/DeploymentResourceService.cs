/*
 * Manages the named resources attached to a deployment, addressed either by organization and
 * deployment name or by external deployment key. Each public method comes in both forms, and each
 * form first resolves the deployment through DeploymentService. It then explicitly loads the
 * deployment's DeploymentResources and works on that in-memory collection. Writes change the
 * tracked entities and call SaveChanges on the same DataContext the lookup used. Resources are
 * matched by exact Name, and the first match wins.
 */
using Microsoft.EntityFrameworkCore;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Modules.WebService.ServiceLayer.DeploymentResource
{
    public class DeploymentResourceService : IDeploymentResourceService
    {
        private DataContext _context;
        private DeploymentService _deploymentService;

        public DeploymentResourceService(DataContext context)
        {
            _context = context;
            // The DeploymentService is built on this same context, so the deployment it returns is
            // tracked here and SaveChanges persists changes to its resources.
            _deploymentService = new DeploymentService(_context);
        }

        public void AddOrUpdateResource(string userName, string? orgName, string deploymentName, Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource resource)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, orgName, deploymentName);
            AddOrUpdateResource(resource, deployment);
        }

        public void AddOrUpdateResource(string userName, ExternalDeploymentKey externalDeploymentKey, Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource resource)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, externalDeploymentKey);
            AddOrUpdateResource(resource, deployment);
        }

        public Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource? GetResourceByName(string userName, string? orgName, string deploymentName, string resourceName)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, orgName, deploymentName);
            return GetResourceByName(resourceName, deployment);
        }

        public Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource? GetResourceByName(string userName, ExternalDeploymentKey externalDeploymentKey, string resourceName)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, externalDeploymentKey);
            return GetResourceByName(resourceName, deployment);
        }

        public IEnumerable<Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource> GetAllResourcesByType(string userName, string? orgName, string deploymentName, ResourceType resourceType)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, orgName, deploymentName);
            return GetAllResourcesByType(deployment, resourceType);
        }

        public IEnumerable<Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource> GetAllResourcesByType(string userName, ExternalDeploymentKey externalDeploymentKey, ResourceType resourceType)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, externalDeploymentKey);
            return GetAllResourcesByType(deployment, resourceType);
        }

        /// <summary>
        /// Deleting a name that is not present does nothing and does not save. Lookup failures for
        /// the user, organization or deployment still throw.
        /// </summary>
        public void DeleteResourceByName(string userName, string? orgName, string deploymentName, string resourceName)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, orgName, deploymentName);
            var resource = deployment.DeploymentResources!.FirstOrDefault(r => r.Name == resourceName);
            if (resource != null)
            {
                // The resource is removed from the navigation collection rather than through a
                // DbSet, so the entity model's relationship configuration decides what SaveChanges
                // does with the row.
                deployment.DeploymentResources!.Remove(resource);
                _context.SaveChanges();
            }
        }

        public void DeleteResourceByName(string userName, ExternalDeploymentKey externalDeploymentKey, string resourceName)
        {
            var deployment = GetDeploymentWithResourceEntities(userName, externalDeploymentKey);
            var resource = deployment.DeploymentResources!.FirstOrDefault(r => r.Name == resourceName);
            if (resource != null)
            {
                deployment.DeploymentResources!.Remove(resource);
                _context.SaveChanges();
            }
        }

        /// <summary>
        /// Filters the already-loaded collection with a deferred Where, so callers enumerate it in
        /// memory rather than in a database query.
        /// </summary>
        private IEnumerable<Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource> GetAllResourcesByType(DataLayer.EfClasses.Deployment deployment, ResourceType resourceType)
        {
            return deployment.DeploymentResources!.Where(r => r.Type == resourceType);
        }

        private DataLayer.EfClasses.Deployment GetDeploymentWithResourceEntities(string userName, string? orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName)) throw new System.ArgumentException("userName cannot be blank", nameof(userName));
            // Only the name-based form checks deploymentName, while the key-based form below
            // validates only userName.
            if (string.IsNullOrEmpty(deploymentName)) throw new System.ArgumentException("deploymentName cannot be blank", nameof(deploymentName));

            var deployment = _deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

            // Explicit loading is needed because GetDeploymentEntity returns the deployment
            // without its resources, and the collection lookups below read DeploymentResources.
            _context.Entry(deployment).Collection(d => d.DeploymentResources).Load();
            return deployment;
        }

        private DataLayer.EfClasses.Deployment GetDeploymentWithResourceEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName)) throw new System.ArgumentException("userName cannot be blank", nameof(userName));
            var deployment = _deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

            _context.Entry(deployment).Collection(d => d.DeploymentResources).Load();
            return deployment;
        }

        /// <summary>
        /// When a resource with the same name exists, only FileContent, Metadata and Type are
        /// copied onto it, and the passed instance is not attached. Otherwise the passed instance
        /// itself is added to the collection.
        /// </summary>
        private void AddOrUpdateResource(Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource resource, DataLayer.EfClasses.Deployment deployment)
        {
            var existingResource = deployment.DeploymentResources?.FirstOrDefault(r => r.Name == resource.Name);
            if (existingResource != null)
            {
                existingResource.FileContent = resource.FileContent;
                existingResource.Metadata = resource.Metadata;
                existingResource.Type = resource.Type;
            }
            else
            {
                deployment.DeploymentResources.Add(resource);
            }
            // A single save covers both the update and the insert branches.
            _context.SaveChanges();
        }

        private Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource? GetResourceByName(string resourceName, DataLayer.EfClasses.Deployment deployment)
        {
            return deployment.DeploymentResources!.FirstOrDefault(x => x.Name == resourceName);
        }
    }
}
