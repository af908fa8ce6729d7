/*
 * Manages account records through one EF Core DataContext: it looks accounts up by exact name,
 * creates them with an organization membership, renames them and deletes them. Reads go through
 * two private loaders that fetch the account with its AccountOrganizations and their
 * Organizations, one untracked and one tracked. GetAccountDetails, IsActive and
 * GetDefaultOrganization build on those loaders. The default organization, not the account,
 * supplies the resource tier and activation status a user reports. Each write method ends with a
 * single SaveChanges call, so its inserts, updates or removals are submitted together.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Authentication;
using ActivationStatus = Aldator.Modules.WebService.DataLayer.EfClasses.ActivationStatus;
using MembershipRole = Aldator.Modules.WebService.DataLayer.EfClasses.MembershipRole;
using InvitationStatus = Aldator.Modules.WebService.DataLayer.EfClasses.InvitationStatus;
using AccountOrganization = Aldator.Modules.WebService.DataLayer.EfClasses.AccountOrganization;
using Aldator.Modules.WebService.ServiceLayer.Organization;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.DataLayer.EfCode;

namespace Aldator.Modules.WebService.ServiceLayer.Account
{
    using Account = Aldator.Modules.WebService.DataLayer.EfClasses.Account;
    using Organization = Aldator.Modules.WebService.DataLayer.EfClasses.Organization;
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

    /// <summary>
    /// Every method finds the account by exact AccountName match with SingleOrDefault, so two rows
    /// with the same name would make the lookup throw InvalidOperationException instead of picking
    /// one.
    /// </summary>
    public class AccountService : IAccountService
    {
        /// <summary>
        /// One context serves every call on the instance, so entities tracked by an earlier call,
        /// such as the account loaded by GetDefaultOrganization, stay attached for later calls and
        /// later SaveChanges.
        /// </summary>
        private readonly DataContext _context;

        /// <summary>Initializes a new instance of the <see cref="AccountService"/> class.</summary>
        /// <param name="dataContext">The context.</param>
        public AccountService(DataContext dataContext)
        {
            _context = dataContext;
        }

        /// <summary>Gets the account.</summary>
        /// <param name="userName">Name of the user.</param>
        /// <returns>An Account instance.</returns>
        /// <exception cref="ArgumentException">Thrown when userName is null or empty.</exception>
        /// <exception cref="AuthenticationException">Thrown when the user does not exist.</exception>
        private Account GetAccountEntityWithOrgsAsNoTracking(string userName)
        {
            // Only null and empty names are rejected here; a whitespace-only name passes and fails
            // at the lookup with AuthenticationException instead.
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName cannot be blank", nameof(userName));

            // When viewing account detail page and org admin page, we just need the account and orgs
            // and CAN be accessed from any control panel so we don't have to track it
            var account = _context.Accounts
                .Include(a => a.AccountOrganizations).ThenInclude(ao => ao.Organization)
                .AsNoTracking()
                .SingleOrDefault(a => a.AccountName == userName);

            // A missing account is reported as AuthenticationException here, whereas DeleteAccount
            // and UpdateDisplayName throw KeyNotFoundException for the same case.
            if (account == null)
                throw new AuthenticationException($"Account {userName} does not exist.");

            return account;
        }

        /// <summary>Gets the account entity with orgs.</summary>
        /// <param name="userName">Name of the user.</param>
        /// <returns>An Account instance.</returns>
        /// <exception cref="ArgumentException">Thrown when userName is null or empty.</exception>
        /// <exception cref="AuthenticationException">Thrown when the user does not exist.</exception>
        private Account GetAccountEntityWithOrgsAsTracking(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName cannot be blank", nameof(userName));

            // Same query as the untracked loader but without AsNoTracking, so the account, its
            // links and their organizations are attached to _context and any change made to them
            // is written by the next SaveChanges.
            var account = _context.Accounts
                .Include(a => a.AccountOrganizations).ThenInclude(ao => ao.Organization)
                .SingleOrDefault(a => a.AccountName == userName);

            if (account == null)
                throw new AuthenticationException($"Account {userName} does not exist.");

            return account;
        }

        /// <summary>
        /// Builds the result from three reads: the untracked account, the default organization,
        /// which loads the same account again as tracked, and the account's pending invitations.
        /// Exceptions from those helpers propagate unchanged.
        /// </summary>
        public AccountDetails GetAccountDetails(string userName)
        {
            // Should only ever be one. We don't need to track it to get its details
            var account = GetAccountEntityWithOrgsAsNoTracking(userName);

            // Throws InvalidOperationException when the user has no accepted Group membership and
            // no Personal organization, or several accepted Group memberships, so such accounts
            // cannot get details at all.
            var defaultOrg = GetDefaultOrganization(userName);

            // We do need to know their pending orgs
            var pendingOrgInvitations = _context.AccountOrganizations
                .AsNoTracking()
                .Where(ao => ao.AccountId == account.AccountId && ao.InvitationStatus == InvitationStatus.Invited)
                .Include(ao => ao.Organization);
            // The invitation query is deferred and runs when the loop enumerates it; Include loads
            // each Organization so OrgName is read without a second query per row.
            var pendingOrgInvitationNames = new List<string>();
            foreach (var ao in pendingOrgInvitations)
            {
                pendingOrgInvitationNames.Add(ao.Organization.OrgName);
            }

            // Tier and status come from the default organization: for a user with only the Personal
            // organization made at sign-up that is that organization, and for a user with exactly
            // one accepted Group membership it is that group's.
            var result = new AccountDetails
            {
                Name = account.AccountName,
                DisplayName = account.DisplayName,
                ResourceTier = defaultOrg.ResourceTier,
                Status = defaultOrg.ActivationStatus,
                PendingOrgInvitations = pendingOrgInvitationNames
            };

            return result;
        }

        /// <summary>
        /// Passing a null organization name means no existing organization is looked up, so this
        /// always creates a new Personal organization named after the account.
        /// </summary>
        public void AddNewAccount(AccountDetails account)
        {
            AddNewAccount(account, null, DataLayer.EfClasses.DeploymentType.Azure);
        }

        /// <summary>
        /// Joins an existing organization named orgToAddIn as an accepted User, or otherwise
        /// creates a new organization with this account as accepted Administrator and one deployment.
        /// Throws ArgumentNullException for null input and DuplicateNameException for a taken name,
        /// and may write DisplayName back into the caller's AccountDetails.
        /// </summary>
        public void AddNewAccount(AccountDetails account, string orgToAddIn, DataLayer.EfClasses.DeploymentType deploymentType)
        {
            Organization org = null;

            if (account == null)
                throw new ArgumentNullException(nameof(account));

            // If orgToAddIn names no existing organization, org stays null and a new organization
            // is created under that name below, e.g. orgToAddIn "Ops" with no match gives a new
            // organization "Ops" owned by this account.
            if (!string.IsNullOrEmpty(orgToAddIn))
                org = _context.Organizations.SingleOrDefault(o => o.OrgName == orgToAddIn);

            // A null, empty or whitespace display name falls back to the account name, e.g. Name
            // "acct1" with DisplayName " " stores "acct1".
            if(string.IsNullOrWhiteSpace(account.DisplayName))
                account.DisplayName = account.Name;

            // Untracked existence check on the exact name; a match stops the method before any
            // entity is added to the context.
            if (_context.Accounts.AsQueryable().AsNoTracking().Any(a => a.AccountName == account.Name))
                throw new DuplicateNameException($"An account named {account.Name} already exists.");

            var newAccount = new Account
            {
                AccountName = account.Name,
                DisplayName = account.DisplayName
            };

            if (org == null)
            {
                // The new organization takes its tier and activation status from the
                // AccountDetails passed in, which is where GetAccountDetails later reads them.
                // OnPrem maps to OrgType.Group and every other deployment type to Personal.
                org = new Organization
                {
                    OrgType = deploymentType == DataLayer.EfClasses.DeploymentType.OnPrem ? OrgType.Group : OrgType.Personal,
                    OrgName = !string.IsNullOrEmpty(orgToAddIn) ? orgToAddIn : account.Name,
                    ActivationStatus = account.Status,
                    ResourceTier = account.ResourceTier,
                    ExternalId = OrganizationService.GenerateExternalId(_context),
                    Deployments = new List<Deployment>() // All new accounts are given a default deployment
                    {
                        new Deployment
                        {
                            // External IDs for the organization and its deployment are generated
                            // against the same context before anything is saved.
                            Name = deploymentType == DataLayer.EfClasses.DeploymentType.OnPrem ? DeploymentService.OnPremDeploymentName : DeploymentService.DefaultDeploymentName,
                            ExternalId = DeploymentService.GenerateExternalId(_context)
                        }
                    },
                    OrganizationAccounts = new List<AccountOrganization>
                    {
                        new AccountOrganization
                        {
                            // Organization is left null because EF Core fixes up the link when the
                            // graph is attached through OrganizationAccounts, and newAccount is
                            // inserted as part of that graph.
                            Account = newAccount, // To be normalized
                            Organization = null, // To be normalized
                            MembershipRole = MembershipRole.Administrator,
                            InvitationStatus = InvitationStatus.Accepted
                        }
                    }
                };

                // Adding the root organization tracks the whole graph, so the deployment, the
                // membership and the new account are all inserted by the SaveChanges below.
                _context.Add(org);
            }
            else
            {
                // The existing organization is tracked from the lookup, so adding to its
                // collection is enough for the membership and the new account to be inserted;
                // joiners get User, not Administrator.
                org.OrganizationAccounts.Add(new AccountOrganization
                {
                    Account = newAccount, // To be normalized
                    Organization = org, // To be normalized
                    MembershipRole = MembershipRole.User,
                    InvitationStatus = InvitationStatus.Accepted
                });
            }

            _context.SaveChanges();
        }

        /// <summary>Gets a value indicating whether this instance is active.</summary>
        /// <param name="userName">Name of the user.</param>
        /// <value>
        /// <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="ArgumentException">Thrown when userName is null or empty.</exception>
        /// <exception cref="AuthenticationException">Thrown when the user does not exist.</exception>
        public bool IsActive(string userName)
        {
            // The answer depends only on the default organization's status, so it throws
            // InvalidOperationException in the same no-group and multiple-group cases as
            // GetDefaultOrganization.
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName cannot be blank", nameof(userName));

            return GetDefaultOrganization(userName).ActivationStatus == ActivationStatus.Active;
        }

        /// <summary>
        /// Gets the default organization for the user.
        /// </summary>
        /// <param name="userName">Name of the User.</param>
        /// <returns>Returns the users default organization</returns>
        /// <exception cref="InvalidOperationException">Thrown when the user is not associated with a default group org or is a member of multiple group orgs.</exception>
        public Organization GetDefaultOrganization(string userName)
        {
            Organization defaultOrg = null;

            // Tracked load, so the returned Organization is attached to _context and changes made
            // to it are saved by the next SaveChanges on this instance.
            Account account = GetAccountEntityWithOrgsAsTracking(userName);

            // Get the groups that the user belongs to
            var groupOrgs = account.AccountOrganizations.Where(ao => ao.Organization.OrgType == OrgType.Group && ao.InvitationStatus == InvitationStatus.Accepted);

            // Get the default user org
            var defaultUserOrg = account.AccountOrganizations.SingleOrDefault(ao => ao.Organization.OrgType == OrgType.Personal);

            // Exactly one accepted Group membership wins even when a Personal organization exists;
            // none falls back to the Personal organization; two or more throw. Pending Group
            // invitations are not counted. The Personal lookup runs before this check, so two Personal
            // links throw even when a group applies. E.g. accepted Group "A" plus Personal "acct1"
            // returns "A".
            if (groupOrgs.Count() == 1)
            {
                // They are a member of 1 group org - this is the most common case
                defaultOrg = groupOrgs.Single().Organization;
            }
            else if (groupOrgs.Count() == 0)
            {
                // They are not currently the member of any group org

                if (defaultUserOrg != null)
                {
                    // Return the user org
                    defaultOrg = defaultUserOrg.Organization;
                }
                else
                {
                    throw new InvalidOperationException($"{userName} is not assigned to a group.");
                }
            }
            else
            {
                // Several accepted Group memberships raise an error instead of choosing one of
                // them.
                throw new InvalidOperationException($"{userName} is a member of multiple group orgs.");
            }

            return defaultOrg;
        }

        /// <summary>
        /// Deletes the account.
        /// </summary>
        /// <param name="userName">Name of the User.</param>
        /// <exception cref="ArgumentException">Thrown when userName is null or empty.</exception>
        /// <exception cref="KeyNotFoundException">Thrown when the account does not exist.</exception>
        public void DeleteAccount(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName cannot be blank", nameof(userName));

            var account = _context.Accounts.SingleOrDefault(a => a.AccountName == userName);

            if (account == null)
                throw new KeyNotFoundException($"Account {userName} does not exist.");

            _context.Accounts.Remove(account);

            // Finds the organization whose name equals the user name, which is how AddNewAccount
            // names a new organization when no orgToAddIn is given; an organization created under
            // another orgToAddIn name is not matched and stays.
            var defaultUserOrg = _context.Organizations.SingleOrDefault(o => o.OrgName == userName);

            if(defaultUserOrg != null)
                _context.Organizations.Remove(defaultUserOrg);

            // The account and organization removals are submitted in one call.
            _context.SaveChanges();
        }

        /// <summary>
        /// Updates the users display name.
        /// </summary>
        /// <param name="userName">Name of the User.</param>
        /// <param name="newDisplayName">The new display name.</param>
        /// <exception cref="ArgumentException">Thrown when userName is null or whitespace.</exception>
        /// <exception cref="KeyNotFoundException">Thrown when the account does not exist.</exception>
        public void UpdateDisplayName(string userName, string newDisplayName)
        {
            // Stricter than the loaders: whitespace-only user names are rejected here as well as
            // null and empty ones.
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentException("userName cannot be blank", nameof(userName));

            if (string.IsNullOrWhiteSpace(newDisplayName))
                throw new ArgumentException("Display name cannot be blank", nameof(newDisplayName));

            // Tracked lookup, so the DisplayName change is detected and written by SaveChanges;
            // unlike AddNewAccount there is no fallback to the account name, because blank names
            // were rejected above.
            var account = _context.Accounts.SingleOrDefault(a => a.AccountName == userName);

            if (account == null)
                throw new KeyNotFoundException($"Account {userName} does not exist.");

            account.DisplayName = newDisplayName;

            _context.SaveChanges();
        }
    }
}
