/*
 * Reads and updates deployments that belong to a user's organizations through one shared EF Core
 * DataContext. Every lookup starts from the account: GetDeployments resolves the organization by
 * name or falls back to the user's default, and the other members filter its Deployments
 * collection. Update methods change the tracked entity those lookups return and then call
 * SaveChanges on the same context, so they persist only because all queries use _context. Most
 * lookups throw InvalidOperationException when the user, membership or deployment is missing, but
 * the name-based SetAldatorConnectionString returns false instead.
 */
using Microsoft.EntityFrameworkCore;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Account;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Aldator.Modules.WebService.ServiceLayer.Deployment
{
    using Organization = Aldator.Modules.WebService.DataLayer.EfClasses.Organization;

    public partial class DeploymentService
    {
        public static readonly string DefaultDeploymentName = "Default";
        public static readonly string OnPremDeploymentName = "On-prem deployment";
        /// <summary>
        /// Shared with the AccountService created in GetDeployments, so entities loaded there stay
        /// tracked by the context that later saves them.
        /// </summary>
        private readonly DataContext _context;

        public DeploymentService(DataContext dataContext)
        {
            _context = dataContext;
        }

        public IEnumerable<DataLayer.EfClasses.Deployment> GetDeployments(string userName, string? orgName)
        {
            if (string.IsNullOrEmpty(userName)) throw new System.ArgumentException("userName cannot be blank", nameof(userName));

            Organization? org = null;
            // A null orgName means the user's default organization, while any non-null name,
            // including an empty one, must match an organization exactly.
            if (orgName == null)
            {
                // No organization given, using the user's default organization.
                var accountService = new AccountService(_context);
                org = accountService.GetDefaultOrganization(userName);
                // The default organization's Deployments collection is loaded explicitly because
                // that path does not eager-load it.
                _context.Entry(org).Collection(o => o.Deployments).Load();
            }
            else
            {
                // Loads the account with all its organizations and their deployments in one query,
                // and the name filter then runs in memory.
                var account = _context.Accounts
                    .Include(a => a.AccountOrganizations)
                    .ThenInclude(ao => ao.Organization)
                    .ThenInclude(o => o.Deployments)
                    .SingleOrDefault(a => a.AccountName == userName);

                if (account == null) throw new System.InvalidOperationException($"User {userName} not found.");
                if (account.AccountOrganizations.Count == 0) throw new System.InvalidOperationException($"User {userName} is not assigned to any organizations.");
                // SingleOrDefault throws if the user belongs to two organizations with the same
                // OrgName.
                org = account.AccountOrganizations.SingleOrDefault(ao => ao.Organization.OrgName == orgName)?.Organization;
                if (org == null) throw new System.InvalidOperationException($"User {userName} is not a member of {orgName}.");
            }

            return org.Deployments;
        }

        public IEnumerable<DeploymentDetails> GetDeploymentDetails(string userName, string? orgName)
        {
            var deployments = GetDeployments(userName, orgName);
            return deployments.Select(d => new DeploymentDetails()
            {
                Name = d.Name,
                Description = d.Description,
                ExternalId = d.ExternalId
            });
        }

        public IEnumerable<DeploymentDetails> GetDeploymentDetails(string userName, ExternalOrganizationKey externalOrganizationKey)
        {
            var deployments = GetDeploymentsForExternalOrgId(userName, externalOrganizationKey.ExtOrgId);
            // Count() enumerates the sequence, so an organization with no deployments is reported
            // the same way as a non-member.
            if (deployments == null || deployments.Count() == 0) throw new System.InvalidOperationException($"User {userName} is not a member of {externalOrganizationKey.ExtOrgId} (or the organization has no deployments).");

            return deployments.Select(d => new DeploymentDetails()
            {
                Name = d.Name,
                Description = d.Description,
                ExternalId = d.ExternalId
            });
        }

        public DeploymentDetails GetDeploymentDetails(string userName, string? orgName, string deploymentName)
        {
            var depl = GetDeploymentEntity(userName, orgName, deploymentName);
            return new DeploymentDetails()
            {
                Name = depl.Name,
                Description = depl.Description,
                ExternalId = depl.ExternalId
            };
        }

        public DeploymentDetails GetDeploymentDetails(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var depl = GetDeploymentEntity(userName, externalDeploymentKey);
            return new DeploymentDetails()
            {
                Name = depl.Name,
                Description = depl.Description,
                ExternalId = depl.ExternalId
            };
        }

        internal DataLayer.EfClasses.Deployment GetDeploymentEntity(string userName, string? orgName, string deploymentName)
        {
            // The name match is exact, and SingleOrDefault throws if two deployments in the
            // organization share a name.
            var depl = GetDeployments(userName, orgName).SingleOrDefault(d => d.Name == deploymentName);
            if (depl == null) throw new InvalidOperationException($"Deployment {deploymentName} not found for {orgName}.");
            return depl;
        }

        public void UpdateDeployment(string userName, ExternalDeploymentKey externalDeploymentKey, DeploymentDetails updatedDeployment)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);
            // Only Description and Name are copied, and ExternalId and the connection string stay
            // unchanged.
            deployment.Description = updatedDeployment.Description;
            deployment.Name = updatedDeployment.Name;
            _context.SaveChanges();
        }

        public void UpdateDeploymentConnectionString(string userName, ExternalDeploymentKey externalDeploymentKey, DeploymentConnectionStringUpdate updatedDeployment)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);
            var ipString = string.Empty;
            // Joins each address with the shared port, using commas between entries. For example,
            // hosts "h1" and "h2" with port 9000 give
            // "BootstrapGateways=h1:9000,h2:9000;ignoreKeyAppId=true". An empty list gives
            // "BootstrapGateways=;ignoreKeyAppId=true".
            for (int i = 0; i < updatedDeployment.IpAddresses.Count; i++)
            {
                if (i > 0) ipString += ",";
                ipString += $"{updatedDeployment.IpAddresses[i]}:{updatedDeployment.Port}";
            }
            deployment.AldatorConnectionString = $"BootstrapGateways={ipString};ignoreKeyAppId=true";
            _context.SaveChanges();
        }

        public string? GetDeploymentConnectionString(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);
            return deployment.AldatorConnectionString;
        }

        public Dictionary<string, string?> GetDeploymentConnStrings(string userName, string? orgName)
        {
            var deployments = GetDeployments(userName, orgName);
            // Keys are deployment names compared ordinally, and Add throws ArgumentException if
            // two deployments share a name.
            var result = new Dictionary<string, string?>(deployments.Count(), StringComparer.Ordinal);
            foreach (var d in deployments)
            {
                result.Add(d.Name, d.AldatorConnectionString);
            }
            return result;
        }

        public bool SetAldatorConnectionString(string userName, string? orgName, string deploymentName, string? newConnString)
        {
            // Unlike GetDeploymentEntity, a missing deployment returns false here instead of
            // throwing, though a missing user or organization still throws from GetDeployments.
            var deployment = GetDeployments(userName, orgName).SingleOrDefault(d => d.Name == deploymentName);
            if (deployment == null) return false;
            deployment.AldatorConnectionString = newConnString;
            _context.SaveChanges();
            return true;
        }

        public bool SetAldatorConnectionString(string userName, ExternalDeploymentKey externalDeploymentKey, string? newConnString)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);
            if (deployment == null) return false;
            deployment.AldatorConnectionString = newConnString;
            _context.SaveChanges();
            return true;
        }

        /// <summary>
        /// Draws random numbers until one is unused by any deployment, and each attempt costs one
        /// database query.
        /// </summary>
        public static string GenerateExternalId(DataContext dataContext)
        {
            string externalId;
            do
            {
                // The upper bound is exclusive, so ids range from 100000 to 99999999 and have six
                // to eight digits.
                externalId = RandomNumberGenerator.GetInt32(100000, 100000000).ToString();
            } while (dataContext.Deployments.Any(deployment => deployment.ExternalId == externalId));

            return externalId;
        }
    }
}
