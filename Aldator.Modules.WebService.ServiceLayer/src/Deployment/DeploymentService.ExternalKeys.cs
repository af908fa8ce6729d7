/*
 * The DeploymentService lookups by external (public) IDs: an organization's deployments by the
 * organization's external ID, and one deployment by its ExternalDeploymentKey. Like the lookups by
 * name, they go Accounts -> AccountOrganizations -> Organizations -> Deployments, so a user only
 * reaches the deployments of organizations it is a member of.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Modules.WebService.ServiceLayer.Deployment
{
    public partial class DeploymentService
    {
        /// <summary>
        /// Returns the deployments of the organization with the given external ID, or null if the user is not a member of it.
        /// </summary>
        public IEnumerable<DataLayer.EfClasses.Deployment>? GetDeploymentsForExternalOrgId(string userName, string extOrgId)
        {
            if (string.IsNullOrEmpty(userName)) throw new System.ArgumentException("userName cannot be blank", nameof(userName));

            var account = _context.Accounts
                .Include(a => a.AccountOrganizations)
                .ThenInclude(ao => ao.Organization)
                .ThenInclude(o => o.Deployments)
                .SingleOrDefault(a => a.AccountName == userName);

            if (account == null) throw new System.InvalidOperationException($"User {userName} not found.");

            return account.AccountOrganizations.SingleOrDefault(ao => ao.Organization.ExternalId == extOrgId)?.Organization.Deployments;
        }

        /// <summary>
        /// Returns the deployment the external key names, checking that the user is a member of its organization.
        /// </summary>
        public DataLayer.EfClasses.Deployment GetDeploymentEntity(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var depl = GetDeploymentsForExternalOrgId(userName, externalDeploymentKey.ExtOrgId)?
                .SingleOrDefault(d => d.ExternalId == externalDeploymentKey.ExtDeploymentId);
            if (depl == null) throw new InvalidOperationException($"Deployment {externalDeploymentKey.ExtDeploymentId} not found for organization {externalDeploymentKey.ExtOrgId}.");
            return depl;
        }
    }
}
