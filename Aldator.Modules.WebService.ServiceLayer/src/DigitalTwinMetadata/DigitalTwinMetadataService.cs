/*
 * Manages the digital twins recorded under a user's deployment: creating, renaming, describing and
 * deleting them, and linking or unlinking the deployment's modules as their object models. Every
 * entry point that takes a user name and deployment key first resolves the deployment through
 * GetDeploymentWithEntitiesAsync, which also loads its DigitalTwins. Overloads that take a
 * Deployment entity skip that lookup. Name checks use ordinal == on collections already in memory,
 * so 'Pump' and 'pump' count as different twins. A failed check throws ArgumentException before
 * any save. Each change ends with a single SaveChangesAsync on the shared DataContext, and reads
 * return DTO copies that hold only model names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata
{
    // ===========================================================================
    #region DigitalTwinMetadataService
    public class DigitalTwinMetadataService : IDigitalTwinMetadataService
    {
        /// <summary>
        /// The same context is handed to each DeploymentService built here, so the deployment it
        /// returns stays tracked by _context and later edits to it are written by this class's
        /// SaveChangesAsync calls.
        /// </summary>
        private readonly DataContext _context;
        readonly ILogger<DigitalTwinMetadataService> _logger;

        public DigitalTwinMetadataService(DataContext dataContext, ILogger<DigitalTwinMetadataService> logger)
        {
            _logger = logger;
            _context = dataContext;
        }

        public async Task AddDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey,
            string digitalTwinName, string description)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            // Checks against the DigitalTwins collection loaded by GetDeploymentWithEntitiesAsync,
            // so an existing twin with the same exact name stops the insert.
            if (deployment.DigitalTwins.FirstOrDefault(d => d.DigitalTwinName == digitalTwinName) != null)
            {
                throw new ArgumentException($"A digital twin named '{digitalTwinName}' already exists.");
            }

            var digitalTwinMetadata = new DataLayer.EfClasses.DigitalTwinMetadata
            {
                DigitalTwinName = digitalTwinName,
                Description = description,
            };
            // Adding to the tracked navigation collection is enough for EF Core to insert the row
            // and tie it to this deployment on save.
            deployment.DigitalTwins.Add(digitalTwinMetadata);
            await _context.SaveChangesAsync();
        }

        public async Task AddObjectModelToDigitalTwin(string userName, ExternalDeploymentKey externalDeploymentKey, 
            string digitalTwinName, string objectModelName)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            await AddObjectModelToDigitalTwin(deployment, digitalTwinName, objectModelName);
        }

        /// <summary>
        /// A twin that does not exist yet is created with an empty description, so naming a new
        /// twin here creates it and links the module in one save. The duplicate-link check runs
        /// before the module lookup.
        /// </summary>
        public async Task AddObjectModelToDigitalTwin(DataLayer.EfClasses.Deployment deployment, 
            string digitalTwinName, string objectModelName)
        {
            // Fetch metadata
            await _context.Entry(deployment).Collection(d => d.DigitalTwins).LoadAsync();
            var digitalTwin = deployment.DigitalTwins.FirstOrDefault(d => d.DigitalTwinName == digitalTwinName);
            if (digitalTwin == null)
            {
                digitalTwin = new DataLayer.EfClasses.DigitalTwinMetadata
                {
                    DigitalTwinName = digitalTwinName,
                    Description = ""
                };
                deployment.DigitalTwins.Add(digitalTwin);
            }
            else
            {
                await _context.Entry(digitalTwin).Collection(d => d.ObjectModels).LoadAsync();
            }
            if (digitalTwin.ObjectModels.Any(m => m.Name == objectModelName))
            {
                throw new ArgumentException($"An object model named '{objectModelName}' already exists in this digital twin.");
            }
            // Modules is read as it stands on the deployment; this method never loads it.
            var objectModel = deployment.Modules.FirstOrDefault(m => m.Name == objectModelName);
            if (objectModel == null)
            {
                throw new ArgumentException($"No digital twin module named '{objectModelName}' could be found.");
            }
            // The module added is the same instance found in deployment.Modules, so this records a
            // link to an existing module, not a new module.
            digitalTwin.ObjectModels.Add(objectModel);
            await _context.SaveChangesAsync();
        }

        public async Task DeleteDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey,
            string digitalTwinName)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            // GetMetadataAsync also loads the twin's ObjectModels, so EF Core knows this twin's
            // links when it deletes it.
            var metadata = await GetMetadataAsync(deployment, digitalTwinName);
            if (metadata != null)
            {
                _context.Remove(metadata);
                await _context.SaveChangesAsync();
            }
            else
            {
                throw new ArgumentException($"Could not find a digital twin named '{digitalTwinName}'.");
            }
        }

        public async Task<DigitalTwinMetadataDTO?> GetDigitalTwinMetadataAsync(string userName, 
            ExternalDeploymentKey externalDeploymentKey, string digitalTwinName)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            return await GetDigitalTwinMetadataAsync(deployment, digitalTwinName);
        }

        public async Task<DigitalTwinMetadataDTO?> GetDigitalTwinMetadataAsync(
            DataLayer.EfClasses.Deployment deployment, string digitalTwinName)
        {
            // A missing twin gives null here, unlike the delete and update paths, which throw.
            var digitalTwin = await GetMetadataAsync(deployment, digitalTwinName);
            if (digitalTwin == null)
            {
                return null;
            }

            var dto = new DigitalTwinMetadataDTO
            {
                DigitalTwinName = digitalTwin.DigitalTwinName,
                Description = digitalTwin.Description,
                ObjectModels = (digitalTwin.ObjectModels.Select(m => m.Name)).ToList()
            };
            return dto;
        }

        /// <summary>
        /// Reloads DigitalTwins so it also works with a deployment supplied by the caller. Only a
        /// matching twin gets its ObjectModels loaded, so a miss costs one query.
        /// </summary>
        private async Task<DataLayer.EfClasses.DigitalTwinMetadata?> GetMetadataAsync(
            DataLayer.EfClasses.Deployment deployment, string digitalTwinName)
        {
            // Fetch metadata
            await _context.Entry(deployment).Collection(d => d.DigitalTwins).LoadAsync();
            var digitalTwin = deployment.DigitalTwins.FirstOrDefault(d => d.DigitalTwinName == digitalTwinName);
            if (digitalTwin != null)
            {
                await _context.Entry(digitalTwin).Collection(d => d.ObjectModels).LoadAsync();
            }
            return digitalTwin;
        }

        public async Task RemoveObjectModelFromDigitalTwin(string userName, ExternalDeploymentKey externalDeploymentKey,
            string digitalTwinName, string objectModelName)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            await RemoveObjectModelFromDigitalTwin(deployment, digitalTwinName, objectModelName);
        }

        public async Task RemoveObjectModelFromDigitalTwin(DataLayer.EfClasses.Deployment deployment, 
            string digitalTwinName, string objectModelName)
        {
            // Fetch metadata and modules
            await _context.Entry(deployment).Collection(d => d.DigitalTwins).LoadAsync();
            var digitalTwin = await GetMetadataAsync(deployment, digitalTwinName);
            if (digitalTwin == null)
            {
                throw new ArgumentException($"No digital twin named '{digitalTwinName}' could be found.");
            }
            var objectModel = digitalTwin.ObjectModels.FirstOrDefault(m => m.Name == objectModelName);
            if (objectModel == null)
            {
                throw new ArgumentException($"No object model named '{objectModelName}' could be found in this digital twin.");
            }
            // Removing from the twin's ObjectModels drops only the link. The module object is not
            // removed from deployment.Modules.
            digitalTwin.ObjectModels.Remove(objectModel);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// A null, empty or whitespace-only newDigitalTwinName keeps the current name. Description
        /// is always overwritten, even with an empty string. Example: renaming 'A' to 'A' throws,
        /// because the Any check also matches the twin being renamed.
        /// </summary>
        public async Task UpdateDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey,
            string digitalTwinName, string description, string newDigitalTwinName)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            // Uses the DigitalTwins collection that GetDeploymentWithEntitiesAsync has already
            // loaded instead of reloading it.
            var metadata = deployment.DigitalTwins.FirstOrDefault(d => d.DigitalTwinName == digitalTwinName);
            if (metadata == null)
            {
                throw new ArgumentException($"No digital twin named '{digitalTwinName}' could be found.");
            }

            if (!string.IsNullOrWhiteSpace(newDigitalTwinName))
            {
                // Check if the new name is already taken.
                if (deployment.DigitalTwins.Any(d => d.DigitalTwinName == newDigitalTwinName))
                {
                    throw new ArgumentException($"A digital twin named '{newDigitalTwinName}' already exists.");
                }
                metadata.DigitalTwinName = newDigitalTwinName;
            }

            metadata.Description = description;            
            await _context.SaveChangesAsync();
        }

        public async Task<IEnumerable<DigitalTwinMetadataDTO>> GetAllDigitalTwinMetadataAsync(
            string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            return await GetAllDigitalTwinMetadataAsync(deployment);
        }

        public async Task<IEnumerable<DigitalTwinMetadataDTO>> GetAllDigitalTwinMetadataAsync(DataLayer.EfClasses.Deployment deployment)
        {
            await _context.Entry(deployment).Collection(d => d.DigitalTwins).LoadAsync();
            var digitalTwins = deployment.DigitalTwins;
            if (digitalTwins.Any())
            {
                // The Select is deferred. GetDto and its synchronous Load of each twin's
                // ObjectModels run only when the caller enumerates the result, and again on every
                // enumeration, so the DataContext must still be alive at that point.
                return digitalTwins.Select(dt => GetDto(dt));
            }
            // With no twins the caller gets an empty list, never null.
            return new List<DigitalTwinMetadataDTO>();
        }

        public async Task DeleteAllDigitalTwinMetadataAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = await GetDeploymentWithEntitiesAsync(userName, externalDeploymentKey);
            // Object models are loaded so EF can apply its OnDelete behavior
            var digitalTwins = await _context.Entry(deployment).Collection(d => d.DigitalTwins).Query().Include(dt => dt.ObjectModels).ToListAsync();
            // With an empty list nothing is removed and the save that follows has no rows to
            // write.
            _context.RemoveRange(digitalTwins);
            await _context.SaveChangesAsync();
        }



        // ------------------ Private DigitalTwinMetadataService methods ----------------

        private async Task<DataLayer.EfClasses.Deployment> GetDeploymentWithEntitiesAsync(
            string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            // Rejects null and empty only. A whitespace-only name still goes on to the deployment
            // lookup.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }
            var deploymentService = new DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
            // Loading DigitalTwins here lets callers check names in memory straight away, as the
            // add and update methods do.
            await _context.Entry(deployment).Collection(d => d.DigitalTwins).LoadAsync();
            return deployment;
        }

        private DigitalTwinMetadataDTO GetDto(DataLayer.EfClasses.DigitalTwinMetadata digitalTwinMetadata)
        {
            // Uses the synchronous Load because GetDto is called from inside a LINQ Select, and
            // each call sends its own query.
            _context.Entry(digitalTwinMetadata).Collection(d => d.ObjectModels).Load();
            var modelNames = digitalTwinMetadata.ObjectModels.Any()
                ? (digitalTwinMetadata.ObjectModels.Select(m => m.Name)).ToList()
                : new List<string>();
            var dto = new DigitalTwinMetadataDTO
            {
                DigitalTwinName = digitalTwinMetadata.DigitalTwinName,
                Description = digitalTwinMetadata.Description,
                ObjectModels = modelNames,
            };
            return dto;
        }
    }
    #endregion
    // ===========================================================================
}
