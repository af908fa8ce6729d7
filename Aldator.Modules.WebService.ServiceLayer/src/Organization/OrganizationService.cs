/*
 * Manages organizations and their memberships over an Entity Framework Core context. It creates
 * group organizations, adds, updates and removes members, renames organizations, and reads or
 * writes per-organization external API keys. Each public operation takes either an organization
 * name or an ExternalOrganizationKey. Both forms load the organization, its memberships and their
 * accounts through a GetOrganizationWithMembers overload, which also checks that the caller is an
 * administrator where the operation needs it. A private worker then validates the request, changes
 * the entities and calls SaveChanges. External keys are read through a static, lazily built cache
 * that all instances share, and the key update path evicts the entry after saving.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Account;
using Aldator.Modules.WebService.ServiceLayer.Email;
using Aldator.Modules.WebService.ServiceLayer.Invitation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using AccountTier = Aldator.Modules.WebService.DataLayer.EfClasses.AccountTier;

namespace Aldator.Modules.WebService.ServiceLayer.Organization;

using Organization = Aldator.Modules.WebService.DataLayer.EfClasses.Organization;

public class OrganizationService : IOrganizationService
{
    /// <summary>
    /// Every operation shares this context. Writes work only because entities loaded with
    /// trackChanges true are tracked, so the worker's later SaveChanges persists edits made to them
    /// in memory.
    /// </summary>
    private readonly DataContext _context;
    private readonly IInvitationService _invitationService;
    private readonly IEmailNotifier _emailService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<OrganizationService> _logger;
    /// <summary>
    /// These three timing settings are read inside the Lazy factory below, so they take effect
    /// once, when the cache is first built.
    /// </summary>
    private readonly static int _objectAbsoluteTimeoutInSeconds = 0;
    private readonly static int _objectSlidingTimeoutInSeconds = 0;
    private readonly static int _coherencyIntervalInSeconds = 30;
    /// <summary>
    /// The field is static and every constructor call overwrites it. The lazy cache reads it only
    /// on its first access, so whatever value is stored at that moment is the one connected for the
    /// rest of the process.
    /// </summary>
    private static string _connectionString = "bootstrapgateways=~;ignoreKeyAppId=true";
    /// <summary>
    /// The cache is built on the first use of Value and is then shared by every service instance.
    /// Entries are keyed by the organization's external ID string and pass through the module's
    /// default serializer in both directions.
    /// </summary>
    private static Lazy<Cache<string, OrganizationKeys>> _organizationKeysCache = new Lazy<Cache<string, OrganizationKeys>>(() =>
        new CacheBuilder<string, OrganizationKeys>(
                "__aldator_organization_keys",
                GridConnection.Connect(_connectionString))
            .SetObjectTimeout(
                TimeSpan.FromSeconds(_objectAbsoluteTimeoutInSeconds),
                TimeoutType.Absolute)
            .SetObjectTimeout(
                TimeSpan.FromSeconds(_objectSlidingTimeoutInSeconds),
                TimeoutType.Sliding)
            .SetCoherencyInterval(
                TimeSpan.FromSeconds(_coherencyIntervalInSeconds))
            .SetSerialization(
                DefaultModuleSerialization.Serialize<OrganizationKeys>,
                DefaultModuleSerialization.Deserialize<OrganizationKeys>)
            .Build());

    public OrganizationService(DataContext dataContext, IInvitationService invitationService, IEmailNotifier emailService, 
        ILogger<OrganizationService> logger, IConfiguration configuration)
    {
        _context = dataContext;
        _invitationService = invitationService;
        _emailService = emailService;
        _logger = logger;
        _configuration = configuration;
        // When the configuration key is absent, this falls back to the same literal as the field
        // initializer, so the static field is never set to null.
        _connectionString = _configuration.GetValue<string>(@"Security:Authentication:DefaultAldatorConnectionString") ?? "bootstrapgateways=~;ignoreKeyAppId=true";
    }

    #region Private Helpers

    /// <summary>
    /// The memberships and their Account navigations must already be loaded, as
    /// GetOrganizationWithMembers does. UnauthorizedAccessException is thrown in two cases: no
    /// membership matches the account name, or the matching membership's role is not Administrator.
    /// </summary>
    private void CheckAdminStatus(Organization org, string accountName)
    {
        if (org == null)
        {
            throw new ArgumentNullException(nameof(org));
        }

        if (string.IsNullOrWhiteSpace(accountName))
        {
            throw new ArgumentException("Account name cannot be null or whitespace.", nameof(accountName));
        }

        var orgAccount = org.OrganizationAccounts.FirstOrDefault(oa => oa.Account.AccountName == accountName);
        if (orgAccount == null || orgAccount.MembershipRole != MembershipRole.Administrator)
        {
            throw new UnauthorizedAccessException($"{accountName} is not an administrator of {org.OrgName}");
        }
    }

    /// <summary>
    /// Finds one organization by name and eager-loads its memberships and their accounts, so
    /// callers can inspect members without further queries. With trackChanges false the read is
    /// no-tracking, which suits read-only callers. With true, the caller's edits can be saved
    /// later.
    /// </summary>
    private Organization GetOrganizationWithMembers(string orgName, bool trackChanges, string accountName, bool accountMustBeAdmin)
    {
        if (string.IsNullOrWhiteSpace(orgName))
        {
            throw new ArgumentException("Org name cannot be null or whitespace.", nameof(orgName));
        }

        IQueryable<Organization> query;
        if (trackChanges)
        {
            query = _context.Organizations;
        }
        else
        {
            query = _context.Organizations.AsNoTracking();
        }

        // SingleOrDefault throws if two organizations share the name, so organization names are
        // expected to be unique.
        var org = query
            .Include(o => o.OrganizationAccounts)
            .ThenInclude(oa => oa.Account)
            .SingleOrDefault(o => o.OrgName == orgName);
        if (org == null)
        {
            throw new KeyNotFoundException($"Organization '{orgName}' does not exist");
        }

        // Read-only callers pass false and then check membership themselves, as
        // GetOrganizationDetails and GetExternalApiKeys do.
        if (accountMustBeAdmin)
        {
            CheckAdminStatus(org, accountName);
        }

        return org;
    }

    /// <summary>
    /// Same as the name-based overload, but the match is on ExternalId against the key's ExtOrgId.
    /// The key itself is not checked for blank values first.
    /// </summary>
    private Organization GetOrganizationWithMembers(ExternalOrganizationKey externalOrganizationKey,
        bool trackChanges, string accountName, bool accountMustBeAdmin)
    {
        IQueryable<Organization> query;
        if (trackChanges)
        {
            query = _context.Organizations;
        }
        else
        {
            query = _context.Organizations.AsNoTracking();
        }

        var org = query
            .Include(o => o.OrganizationAccounts)
            .ThenInclude(oa => oa.Account)
            .SingleOrDefault(o => o.ExternalId == externalOrganizationKey.ExtOrgId);
        if (org == null)
        {
            throw new KeyNotFoundException($"Organization with external ID of '{externalOrganizationKey.ExtOrgId}' does not exist");
        }

        if (accountMustBeAdmin)
        {
            CheckAdminStatus(org, accountName);
        }

        return org;
    }

    #endregion

    #region IOrganizationService functions

    /// <summary>
    /// See <see cref="IOrganizationService.AddMembers(string, string, string[])"/>
    /// </summary>
    public void AddMembers(string accountName, string orgName, params string[] memberNames)
    {
        // Changes are tracked because the worker adds memberships to this entity and saves through
        // the same context.
        var org = GetOrganizationWithMembers(orgName, trackChanges: true, accountName, accountMustBeAdmin: true);
        AddMembers(org, memberNames);
    }

    /// <summary>
    /// See <see cref="IOrganizationService.AddMembers(string, ExternalOrganizationKey, string[])"/>
    /// </summary>
    public void AddMembers(string accountName, ExternalOrganizationKey externalOrganizationKey, params string[] memberNames)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: true, accountName,
            accountMustBeAdmin: true);
        AddMembers(org, memberNames);
    }

/// <summary>
/// Only this external-key form exists for adding a member with credentials. The caller must be an
/// administrator of the target organization.
/// </summary>
public void AddNewMember(string accountName, ExternalOrganizationKey externalOrganizationKey, NewMemberRequest request)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: true, accountName, accountMustBeAdmin: true);
        AddNewMember(org, request);
    }

    /// <summary>
    /// Add a new member to the organization.
    /// </summary>
    /// <param name="org">The organization to which we want to add the member.</param>
    /// <param name="newMemberRequest">The details of the new member.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="org"/> or <paramref name="newMemberRequest"/> is null.</exception>
    /// <exception cref="ArgumentException">When the user id or password of <paramref name="newMemberRequest"/> is null or empty.</exception>
    /// <exception cref="InvalidOperationException">When <paramref name="org"/> is a personal organization or the new account record is missing.</exception>
    private void AddNewMember(Organization org, NewMemberRequest newMemberRequest)
    {
        if (org == null)
        {
            throw new ArgumentNullException(nameof(org));
        }
        // The personal-org check runs before the request null check, so a null request against a
        // personal organization raises InvalidOperationException rather than
        // ArgumentNullException.
        if (org.OrgType == OrgType.Personal)
        {
            throw new InvalidOperationException("Cannot add members to personal organization.");
        }

        if (newMemberRequest == null)
        {
            throw new ArgumentNullException(nameof(newMemberRequest));
        }

        // IsNullOrEmpty lets a whitespace-only UserId or Password pass, unlike the whitespace
        // checks used for names elsewhere.
        if (string.IsNullOrEmpty(newMemberRequest.UserId) || string.IsNullOrEmpty(newMemberRequest.Password))
        {
            throw new ArgumentException("User Id/password cannot be empty.");
        }

        // The account service works over the same context, so the account it adds can be found by
        // the query that follows.
        var accountService = new AccountService(_context);

        var memberName = newMemberRequest.UserId;
        _logger.LogInformation($"Adding a new member {memberName} to the {org.OrgName}");
        // Unlike AddMembers, this path always creates the account Active on the Free tier,
        // whatever the deployment type. It also passes this organization's name and
        // SLHelper.DeploymentType.
        accountService.AddNewAccount(new AccountDetails
            {
                Name = memberName, 
                DisplayName = newMemberRequest.DisplayName,
                ResourceTier = AccountTier.Free,
                Status = ActivationStatus.Active
            },
            org.OrgName, SLHelper.DeploymentType);

        // The account is read back by name after creation. If it is absent,
        // InvalidOperationException is raised before any membership is built.
        var account = _context.Accounts.SingleOrDefault(a => a.AccountName == memberName);
        if (account == null)
        {
            throw new InvalidOperationException($"{memberName} unexpectedly missing an account record.");
        }
        // A membership is added only when the user is not already in the organization. The role
        // comes from the request, the invitation is marked Accepted at once, and no invitation or
        // notice email is sent on this path.
        if (org.OrganizationAccounts.SingleOrDefault(ao => ao.Account.AccountName == memberName) == null)
        {
            var orgMembership = new AccountOrganization
                {
                    Account = account,
                    Organization = org,
                    MembershipRole = newMemberRequest.MembershipRole,
                    InvitationStatus = InvitationStatus.Accepted,
                    InviteSent = DateTime.UtcNow,
                };
            org.OrganizationAccounts.Add(orgMembership);

        }
        else
        {
            _logger.LogInformation($"The {memberName} user is already a member of the {org.OrgName}. Nothing to do.");
        }

        // One save persists the new membership along with any other pending changes in the
        // context.
        _context.SaveChanges();
    }

    /// <summary>
    /// Adds members to the organization.
    /// </summary>
    /// <param name="org">The organization to which we want to add memebers.</param>
    /// <param name="memberNames">A variable amount of member account names.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="org"/> or <paramref name="memberNames"/> is null.</exception>
    /// <exception cref="ArgumentException">When any value of <paramref name="memberNames"/> is null, empty or whitespace.</exception>
    /// <exception cref="InvalidOperationException">When <paramref name="org"/> is a personal organization or an account record is missing.</exception>
    private void AddMembers(Organization org, params string[] memberNames)
    {
        if (org == null)
        {
            throw new ArgumentNullException(nameof(org));
        }
        if (org.OrgType == OrgType.Personal)
        {
            throw new InvalidOperationException("Cannot add members to personal organization.");
        }
        if (memberNames == null)
        {
            throw new ArgumentNullException(nameof(memberNames));
        }

        // A single blank name rejects the whole batch before any account is read or created.
        if (memberNames.Any(mn => string.IsNullOrWhiteSpace(mn)))
        {
            throw new ArgumentException("Member names cannot be null/empty/whitespace.", nameof(memberNames));
        }

        // The deployment type is read once, so the same value decides account status, invitation
        // sending and invitation status for every name in the batch.
        var deploymentType = SLHelper.GetDeploymentType(_configuration);

        var accountService = new AccountService(_context);

        // The first pass makes sure every named account exists, and the second pass adds
        // memberships. The split lets the second pass re-query accounts that the first pass
        // created.
        foreach (var memberName in memberNames)
        {
            var accountWithMaybeExistingPersonalOrg = _context.Accounts
                .Include(a => a.AccountOrganizations)
                .ThenInclude(ao => ao.Organization)
                .SingleOrDefault(a => a.AccountName == memberName);
            if (accountWithMaybeExistingPersonalOrg != null)
            {
                // account already exists (could be an external account), need to reactivate personal org if not already active
                _logger.LogInformation($"Adding existing member {memberName} to the {org.OrgName}");
                // find personal org that we expect to be there or won't be added to the org
                var expectedPersonalOrg = accountWithMaybeExistingPersonalOrg.AccountOrganizations.SingleOrDefault(ao => ao.Organization.OrgType == OrgType.Personal);
                // When no personal organization is found, only the reactivation is skipped. The
                // account still gets a membership in the second pass.
                if (expectedPersonalOrg != null)
                {
                    expectedPersonalOrg.Organization.ActivationStatus = ActivationStatus.Active;
                }

                // Saving inside the loop persists each reactivation right away, so it stays saved
                // even if a later name fails.
                _context.SaveChanges();
            }
            else
            {
                _logger.LogInformation($"Adding a new member {memberName} to the {org.OrgName}");
                // New accounts start Active under DeploymentType.Azure and Suspended under any
                // other deployment type. For example, on a non-Azure deployment, adding "newuser"
                // creates a Suspended Free account, and the later invitation stays Invited.
                accountService.AddNewAccount(new AccountDetails
                {
                    Name = memberName, DisplayName = memberName,
                    ResourceTier = AccountTier.Free,
                    Status = deploymentType == DeploymentType.Azure ? ActivationStatus.Active : ActivationStatus.Suspended,
                });
            }
        }


        // get all org admins' emails (these will be accounts)
        var orgAdmins = org.OrganizationAccounts.Where(ao => ao.MembershipRole == MembershipRole.Administrator).Select(ao => ao.Account.AccountName);

        // orgAdmins above is a deferred LINQ query over the loaded memberships, so each ToArray
        // evaluates it again. Members added by this loop get the User role, so they never appear
        // in it.
        foreach (var memberName in memberNames)
        {
            var account = _context.Accounts.SingleOrDefault(a => a.AccountName == memberName);
            if (account == null)
            {
                throw new InvalidOperationException($"{memberName} unexpectedly missing an account record.");
            }
            // A name listed twice is handled once. The second time it matches the membership just
            // added to the in-memory collection and only logs.
            if (org.OrganizationAccounts.SingleOrDefault(ao => ao.Account.AccountName == memberName) == null)
            {
                // The administrators are notified before the invitation is created and the
                // membership is recorded.
                _emailService.SendEmailToEndUserAsync($"New member invited to join {org.OrgName}",
                    $"{memberName} has been invited to join the {org.OrgName} AldaTor Active Caching Service (TM) organization.", orgAdmins.ToArray());

                // The third argument is true for every deployment type except Azure.
                var invitationCode = _invitationService.SendInvitation(org.OrgName, memberName, deploymentType != DeploymentType.Azure);

                // Every membership added here has the User role. Under Azure it is Accepted
                // immediately. Elsewhere it stays Invited and stores the invitation code that was
                // returned.
                var orgMembership = new AccountOrganization
                {
                    Account = account,
                    Organization = org,
                    MembershipRole = MembershipRole.User,
                    InvitationStatus = deploymentType == DeploymentType.Azure ? InvitationStatus.Accepted : InvitationStatus.Invited,
                    InvitationCode = invitationCode,
                    InviteSent = DateTime.UtcNow,
                };
                org.OrganizationAccounts.Add(orgMembership);

            }
            else
            {
                _logger.LogInformation($"The {memberName} user is already a member of the {org.OrgName}. Nothing to do.");
            }
        }


        // All memberships from the second pass are saved together. If that pass throws for a
        // missing account, this call saves none of them.
        _context.SaveChanges();
    }

    /// <summary>
    /// See <see cref="IOrganizationService.CreateOrganization(string, string)"/>
    /// </summary>
    public void CreateOrganization(string orgName, string initialAdminAccount)
    {
        // This overload takes its tier and activation status from the caller's personal
        // organization and then defers to the four-argument overload.
        var account = _context.Accounts
            .Include(a => a.AccountOrganizations)
            .ThenInclude(ao => ao.Organization)
            .SingleOrDefault(a => a.AccountName == initialAdminAccount);
        if (account == null)
        {
            throw new AuthenticationException($"User {initialAdminAccount} not found.");
        }

        // get the personal organization
        var pendingOrg = account.AccountOrganizations
            .SingleOrDefault(ao => ao.Organization.OrgType == OrgType.Personal)?.Organization;
        // An account with no personal organization cannot create a group organization, and
        // ApplicationException is raised instead.
        if (pendingOrg == null)
        {
            throw new ApplicationException($"Unable to find a personal organization for user {account.AccountName}.");
        }

        // fallback to matching the tier and activation status of the account
        CreateOrganization(orgName, initialAdminAccount, pendingOrg.ResourceTier, pendingOrg.ActivationStatus);
    }

    /// <summary>
    /// See <see cref="IOrganizationService.CreateOrganization(string, string)"/>
    /// </summary>
    public void CreateOrganization(string orgName, string initialAdminAccount, AccountTier resourceTier, ActivationStatus activationStatus)
    {
        if (string.IsNullOrWhiteSpace(orgName))
        {
            throw new ArgumentException("Org name cannot be null or whitespace.", nameof(orgName));
        }

        if (string.IsNullOrWhiteSpace(initialAdminAccount))
        {
            throw new ArgumentException("Account name cannot be null or whitespace.", nameof(initialAdminAccount));
        }

        // Name uniqueness is checked against saved organizations before the account is loaded.
        if (_context.Organizations.Any(o => o.OrgName == orgName))
        {
            throw new DuplicateNameException($"An organization named {orgName} already exists.");
        }

        var account = _context.Accounts
            .Include(a => a.AccountOrganizations)
            .ThenInclude(ao => ao.Organization)
            .ThenInclude(d => d.Deployments)
            .SingleOrDefault(a => a.AccountName == initialAdminAccount);
        if (account == null)
        {
            throw new AuthenticationException($"Account {initialAdminAccount} does not exist.");
        }
        // A name equal to the admin's account name is rejected, because the replacement personal
        // organization created below takes the account's name.
        if (orgName == account.AccountName)
        {
            throw new DuplicateNameException($"A personal organization named {orgName} already exists.");
        }

        // Any existing Group membership blocks creation, so the account may hold only personal
        // memberships at this point.
        foreach (var ao in account.AccountOrganizations)
        {
            if (ao.Organization.OrgType == OrgType.Group)
            {
                throw new InvalidOperationException($"User {initialAdminAccount} is already part of an organization.");
            }
        }

        // turn the personal org into the new group organization
        var personalOrg = account.AccountOrganizations.Single().Organization;
        // The Single call above needs exactly one membership. Two personal memberships would make
        // it throw. That single personal organization is converted in place, so it keeps its row,
        // ExternalId, deployments and the account's existing membership.
        personalOrg.OrgType = OrgType.Group;

        personalOrg.OrgName = orgName;
        personalOrg.ResourceTier = resourceTier;
        personalOrg.ActivationStatus = activationStatus;

        // This default deployment belongs to the replacement personal organization, which needs
        // its own deployment because the old one now belongs to the group.
        var defaultDeployment = new DataLayer.EfClasses.Deployment()
        {
            Name = Deployment.DeploymentService.DefaultDeploymentName,
            ExternalId = Deployment.DeploymentService.GenerateExternalId(_context)
        };
        // The replacement personal organization is named after the account, starts Active on the
        // Free tier and gets a fresh external ID. The account joins it as Administrator below.
        var personalOrgUsedAsDefaultDeployment = new Organization
        {
            OrgType = OrgType.Personal,
            OrgName = account.AccountName,
            ActivationStatus = ActivationStatus.Active,
            ResourceTier = AccountTier.Free,
            ExternalId = GenerateExternalId(_context),
            Deployments = new List<DataLayer.EfClasses.Deployment>() { defaultDeployment }
        };

        account.AccountOrganizations.Add(new AccountOrganization
        {
            Account = account,
            Organization = personalOrgUsedAsDefaultDeployment,
            MembershipRole = MembershipRole.Administrator,
            InvitationStatus = InvitationStatus.Accepted,
        });

        // The converted group organization, the new personal organization and its deployment and
        // membership are all saved in one call.
        _context.SaveChanges();
    }

    /// <summary>
    /// See <see cref="IOrganizationService.GetMember(string, string, string)"/>
    /// </summary>
    public OrganizationMemberRPC GetMember(string accountName, string orgName, string memberName)
    {
        // A no-tracking load is enough because reading a member changes nothing. The caller must
        // still be an administrator.
        var org = GetOrganizationWithMembers(orgName, trackChanges: false, accountName, accountMustBeAdmin: true);
        return GetMember(org, memberName);
    }

    public OrganizationMemberRPC GetMember(string accountName, ExternalOrganizationKey externalOrganizationKey, string memberName)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: false, accountName, accountMustBeAdmin: true);
        return GetMember(org, memberName);
    }

    /// <summary>
    /// Returns the member's account name, display name and role, and throws KeyNotFoundException
    /// when the name has no membership in the organization.
    /// </summary>
    private OrganizationMemberRPC GetMember(Organization org, string memberName)
    {
        if (org == null)
        {
            throw new ArgumentNullException(nameof(org));
        }
        if (string.IsNullOrWhiteSpace(memberName))
        {
            throw new ArgumentException("Account name cannot be null or whitespace.", nameof(memberName));
        }

        var member = org.OrganizationAccounts.SingleOrDefault(oa => oa.Account.AccountName == memberName);
        if (member != null)
        {
            return new OrganizationMemberRPC()
            {
                AccountName = member.Account.AccountName,
                DisplayName = member.Account.DisplayName,
                MembershipRole = member.MembershipRole,
            };
        }
        else
        {
            throw new KeyNotFoundException($"{memberName} is not a member of {org.OrgName}");
        }
    }

    /// <summary>
    /// See <see cref="IOrganizationService.GetMembers(string, string)"/>
    /// </summary>
    public IEnumerable<OrganizationMember> GetMembers(string accountName, string orgName)
    {
        var org = GetOrganizationWithMembers(orgName, trackChanges: false, accountName, accountMustBeAdmin: true);
        return GetMembers(org);
    }

    public IEnumerable<OrganizationMember> GetMembers(string accountName, ExternalOrganizationKey externalOrganizationKey)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: false, accountName,
            accountMustBeAdmin: true);
        return GetMembers(org);
    }

    /// <summary>
    /// Being an iterator, this yields one entry per loaded membership, whatever its invitation
    /// status. The public wrappers load and check admin rights eagerly, so their exceptions are
    /// raised at call time, not when the results are enumerated.
    /// </summary>
    private IEnumerable<OrganizationMember> GetMembers(Organization org)
    {
        foreach (var om in org.OrganizationAccounts)
        {
            yield return new OrganizationMember()
            {
                AccountName = om.Account.AccountName,
                DisplayName = om.Account.DisplayName,
                MembershipRole = om.MembershipRole,
                InvitationStatus = om.InvitationStatus,
            };
        }
    }

    /// <summary>
    /// See <see cref="IOrganizationService.GetOrganizationDetails(string, string)"/>
    /// </summary>
    public OrganizationDetails GetOrganizationDetails(string accountName, string orgName)
    {
        // Administrator rights are not required here. The private overload instead requires the
        // caller to hold any membership.
        var org = GetOrganizationWithMembers(orgName, trackChanges: false, accountName, accountMustBeAdmin: false);
        return GetOrganizationDetails(org, accountName);
    }
    public OrganizationDetails GetOrganizationDetails(string accountName, ExternalOrganizationKey externalOrganizationKey)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: false, accountName,
            accountMustBeAdmin: false);
        return GetOrganizationDetails(org, accountName);
    }

    private OrganizationDetails GetOrganizationDetails(Organization org, string accountName)
    {
        if (string.IsNullOrWhiteSpace(accountName))
        {
            throw new ArgumentException("Account name cannot be null or whitespace.", nameof(accountName));
        }

        // Invitation status is not checked, so a member who is still Invited can also read the
        // details.
        var member = org.OrganizationAccounts.SingleOrDefault(oa => oa.Account.AccountName == accountName);
        if (member == null)
        {
            throw new UnauthorizedAccessException($"{accountName} is not a member of {org.OrgName}");
        }

        return new OrganizationDetails()
        {
            OrgName = org.OrgName,
            OrgType = org.OrgType,
            ActivationStatus = org.ActivationStatus,
            ResourceTier = org.ResourceTier,
            ExternalId = org.ExternalId,
        };
    }

    /// <summary>
    /// See <see cref="IOrganizationService.GetOrganizations(string)"/>
    /// </summary>
    public IEnumerable<MembershipDetail> GetOrganizations(string accountName)
    {
        // This method is an iterator, so the argument check and the missing-account exception are
        // deferred until the result is first enumerated.
        if (string.IsNullOrWhiteSpace(accountName))
        {
            throw new ArgumentException("Account name cannot be null or whitespace.", nameof(accountName));
        }

        var account = _context.Accounts
                        .AsNoTracking()
                        .Include(a => a.AccountOrganizations)
                        .ThenInclude(ao => ao.Organization)
                        .SingleOrDefault(a => a.AccountName == accountName);
        if (account == null)
        {
            throw new AuthenticationException($"Account {accountName} does not exist.");
        }

        // Only Accepted memberships are listed. Pending invitations are hidden even though the
        // account has a row for them.
        foreach (var ao in account.AccountOrganizations.Where(ao => ao.InvitationStatus == InvitationStatus.Accepted))
        {
            yield return new MembershipDetail()
            {
                OrganizationName = ao.Organization.OrgName,
                MembershipRole = ao.MembershipRole,
                OrganizationType = ao.Organization.OrgType,
                InvitationStatus = ao.InvitationStatus,
                ExternalId = ao.Organization.ExternalId,
            };
        }
    }

    /// <summary>
    /// See <see cref="IOrganizationService.RemoveMembers(string, string, DeploymentType, string[])"/>
    /// </summary>
    public void RemoveMembers(string accountName, string orgName, DeploymentType deploymentType, params string[] memberNames)
    {
        var org = GetOrganizationWithMembers(orgName, trackChanges: true, accountName, accountMustBeAdmin: true);
        RemoveMembers(org, deploymentType, memberNames);
    }

    public void RemoveMembers(string accountName, ExternalOrganizationKey externalOrganizationKey, DeploymentType deploymentType,
        params string[] memberNames)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: true, accountName,
            accountMustBeAdmin: true);
        RemoveMembers(org, deploymentType, memberNames);
    }

    /// <summary>
    /// The checks run before anything changes, so an invalid batch leaves the organization
    /// untouched.
    /// </summary>
    private void RemoveMembers(Organization org, DeploymentType deploymentType, params string[] memberNames)
    {
        if (memberNames == null)
        {
            throw new ArgumentNullException(nameof(memberNames));
        }
        if (memberNames.Any(mn => string.IsNullOrWhiteSpace(mn)))
        {
            throw new ArgumentException("Member names cannot be null/empty/whitespace.", nameof(memberNames));
        }
        if (org.OrgType == OrgType.Personal)
        {
            throw new InvalidOperationException($"Cannot remove members from personal organization '{org.OrgName}'");
        }
        // At least one administrator must remain outside the removal list. With administrators A
        // and B, removing A alone passes because B stays, but removing A and B together throws.
        if (!org.OrganizationAccounts.Any(ao => ao.MembershipRole == MembershipRole.Administrator && !memberNames.Contains(ao.Account.AccountName)))
        {
            throw new InvalidOperationException($"Removing the selected member(s) would remove all administrators from organization '{org.OrgName}'");
        }

        // get all org admins' emails (these will be accounts)
        var orgAdmins = org.OrganizationAccounts.Where(ao => ao.MembershipRole == MembershipRole.Administrator).Select(ao => ao.Account.AccountName);
        foreach (var memberName in memberNames)
        {
            // Non-Azure deployments remove only the membership and suspend the member's personal
            // organization. Azure deletes the member's account and the organization named after
            // them.
            if (deploymentType != DeploymentType.Azure)
            {
                // The notice is sent before membership is looked up, so it goes out for each
                // listed name.
                _emailService.SendEmailToEndUserAsync($"Member removed from {org.OrgName}",
                    $"{memberName} was removed from the {org.OrgName} AldaTor Active Caching Service (TM) organization.",
                    orgAdmins.ToArray());

                var member = org.OrganizationAccounts.SingleOrDefault(oa => oa.Account.AccountName == memberName);
                if (member != null)
                {
                    // The context is queried directly because the member's personal membership is
                    // not part of this organization's loaded memberships.
                    var personalOrgToDeactivate = _context.AccountOrganizations.Include(ao => ao.Organization).SingleOrDefault(ao =>
                        ao.AccountId == member.AccountId && ao.Organization.OrgType == OrgType.Personal);
                    if (personalOrgToDeactivate != null)
                    {
                        personalOrgToDeactivate.Organization.ActivationStatus = ActivationStatus.Suspended;
                    }

                    _context.Remove(member);
                }
            }
            else
            {
                // Names that are not members are skipped, so only accounts in this organization
                // are deleted.
                if (!org.OrganizationAccounts.Any(oa => oa.Account.AccountName == memberName))
                {
                    continue;
                }

                var accountForOrg = _context.Accounts.SingleOrDefault(a => a.AccountName == memberName);
                if (accountForOrg != null)
                {
                    _context.Accounts.Remove(accountForOrg);   
                }

                // The member's personal organization is found by matching the organization name to
                // the account name, the same naming CreateOrganization uses.
                var memberOrg = _context.Organizations.SingleOrDefault(o => o.OrgName == memberName);
                if (memberOrg != null)
                {
                    _context.Organizations.Remove(memberOrg);
                }
            }
        }

        // All removals, suspensions and deletions in the batch are saved together.
        _context.SaveChanges();
    }

    /// <summary>
    /// See <see cref="IOrganizationService.UpdateMember(string, string, string, string?, MembershipRole?)"/>
    /// </summary>
    public void UpdateMember(string accountName, string orgName, string memberName, string? newDisplayName,
        MembershipRole? newMembershipRole)
    {
        var org = GetOrganizationWithMembers(orgName, trackChanges: true, accountName, accountMustBeAdmin: true);
        UpdateMember(org, memberName, newDisplayName, newMembershipRole);
    }

    public void UpdateMember(string accountName, ExternalOrganizationKey externalOrganizationKey, string memberName, string? newDisplayName,
        MembershipRole? newMembershipRole)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: true, accountName,
            accountMustBeAdmin: true);
        UpdateMember(org, memberName, newDisplayName, newMembershipRole);
    }

    private void UpdateMember(Organization org, string memberName, string? newDisplayName,
        MembershipRole? newMembershipRole)
    {
        if (string.IsNullOrWhiteSpace(memberName))
        {
            throw new ArgumentException("Account name cannot be null or whitespace.", nameof(memberName));
        }
        // A request must change something: either a non-blank display name or a role.
        if (string.IsNullOrWhiteSpace(newDisplayName) && !newMembershipRole.HasValue)
        {
            throw new ArgumentException("No updates to make: display name is null or whitespace and no membership role specified.");
        }
        var member = org.OrganizationAccounts.SingleOrDefault(oa => oa.Account.AccountName == memberName);
        if (member != null)
        {
            if (newMembershipRole.HasValue)
            {
                // Only a demotion from Administrator to User is guarded. If one administrator
                // tries to demote themselves, the count below is 1 and the call throws.
                if (member.MembershipRole == MembershipRole.Administrator && newMembershipRole.Value == MembershipRole.User)
                {
                    if (org.OrganizationAccounts.Where(ao => ao.MembershipRole == MembershipRole.Administrator).Count() == 1)
                    {
                        throw new InvalidOperationException($"Cannot remove the last administrator from organization '{org.OrgName}'");
                    }
                }
                // In a personal organization, passing the role the member already has is allowed.
                // Any other role is rejected.
                if (org.OrgType == OrgType.Personal && member.MembershipRole != newMembershipRole.Value)
                {
                    throw new InvalidOperationException($"Cannot change role in personal organization '{org.OrgName}'");
                }
                // The email and the change happen only when the role really differs. The email
                // goes out before the assignment so its text can still read the old role.
                if (newMembershipRole.Value != member.MembershipRole)
                {
                    var orgAdmins = org.OrganizationAccounts.Where(ao => ao.MembershipRole == MembershipRole.Administrator).Select(ao => ao.Account.AccountName);
                    _emailService.SendEmailToEndUserAsync($"Member role changed in {org.OrgName}",
                                    $"{memberName}'s role within the {org.OrgName} AldaTor Active Caching Service (TM) organization has changed from {member.MembershipRole} to {newMembershipRole.Value}.",
                                    orgAdmins.ToArray());
                    
                    member.MembershipRole = newMembershipRole.Value;
                }
            }
            if (!string.IsNullOrWhiteSpace(newDisplayName))
            {
                // The display name is stored on the Account, so it changes in every organization
                // the account belongs to.
                member.Account.DisplayName = newDisplayName;
            }
            // The save is reached only for an existing member, and it persists the role and name
            // changes together.
            _context.SaveChanges();
        }
        else
        {
            throw new KeyNotFoundException($"{memberName} is not a member of {org.OrgName}");
        }
    }

    /// <summary>
    /// See <see cref="IOrganizationService.UpdateOrganizationName(string, string, string)"/>
    /// </summary>
    public void UpdateOrganizationName(string accountName, string oldOrgName, string newOrgName)
    {
        var org = GetOrganizationWithMembers(oldOrgName, trackChanges: true, accountName, accountMustBeAdmin: true);
        UpdateOrganizationName(org, newOrgName);
    }

    public void UpdateOrganizationName(string accountName, ExternalOrganizationKey externalOrganizationKey, string newOrgName)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: true, accountName,
            accountMustBeAdmin: true);
        UpdateOrganizationName(org, newOrgName);
    }

    public void UpdateExternalApiKeys(string accountName, ExternalOrganizationKey externalOrganizationKey,
        ExternalApiKeysUpdate externalKeysUpdate)
    {
        var org = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: true, accountName,
            accountMustBeAdmin: true);

        if (externalKeysUpdate.KeyType == ExternalApiKeys.Esri)
        {
            // A null or empty NewValue is stored as an empty string, so the column is never null
            // after an update.
            org.EsriKey = string.IsNullOrEmpty(externalKeysUpdate.NewValue) ? string.Empty : externalKeysUpdate.NewValue;
        }
        
        if (externalKeysUpdate.KeyType == ExternalApiKeys.OpenAI)
        {
            org.OpenAIKey = string.IsNullOrEmpty(externalKeysUpdate.NewValue) ? string.Empty : externalKeysUpdate.NewValue;
        }

        // Other key types change nothing, but the save and the cache eviction still run.
        _context.SaveChanges();
        // The entry is evicted after the save, so the next read rebuilds it from the updated row
        // and not from old cached values.
        _organizationKeysCache.Value.Remove(externalOrganizationKey.ExtOrgId);
    }

    public string? GetExternalApiKeys(string accountName, ExternalOrganizationKey externalOrganizationKey,
        ExternalApiKeys keyType)
    {
        // Administrator rights are not required, but membership is checked explicitly below, so
        // any member, including one still Invited, can read the keys.
        var memberOrg = GetOrganizationWithMembers(externalOrganizationKey, trackChanges: false, accountName,
            accountMustBeAdmin: false);
        if (!memberOrg.OrganizationAccounts.Any(oa => oa.Account.AccountName == accountName))
        {
            throw new UnauthorizedAccessException($"{accountName} is not a member of {memberOrg.OrgName}");
        }

        // The entry is keyed by ExtOrgId, the same key that UpdateExternalApiKeys removes. The
        // lambda builds its value from the organization row's two key columns.
        var readResult = _organizationKeysCache.Value.ReadOrAdd(entry =>
        {
            IQueryable<Organization> query = _context.Organizations;

            var org = query
                .Include(o => o.OrganizationAccounts)
                .ThenInclude(oa => oa.Account)
                .SingleOrDefault(o => o.ExternalId == externalOrganizationKey.ExtOrgId);

            return new ValueFactoryResult<OrganizationKeys>(new OrganizationKeys()
                {
                    EsriKey = org.EsriKey,
                    OpenAIKey = org.OpenAIKey
                });
        }, externalOrganizationKey.ExtOrgId);

        // A value is returned only when the cache reports Retrieved or Added. Any other result
        // ends in the general exception below.
        if (readResult.Result is ServerResult.Retrieved or ServerResult.Added)
        {
            switch (keyType)
            {
                case ExternalApiKeys.Esri:
                    return readResult.Value.EsriKey;
                case ExternalApiKeys.OpenAI:
                    return readResult.Value.OpenAIKey;
                // A key type not listed here returns an empty string rather than throwing.
                default:
                    return string.Empty;
            }
        }

        throw new Exception($"Could not get external keys for Organization with external ID of '{externalOrganizationKey.ExtOrgId}'.");
    }

    private void UpdateOrganizationName(Organization org, string newOrgName)
    {
        if (string.IsNullOrWhiteSpace(newOrgName))
        {
            throw new ArgumentException("Org name cannot be null or whitespace.", nameof(newOrgName));
        }
        if (org.OrgType == OrgType.Personal)
        {
            throw new InvalidOperationException($"Cannot rename personal organization '{org.OrgName}'");
        }
        // Renaming an organization to its current name throws DuplicateNameException, because the
        // organization itself matches the query.
        if (_context.Organizations.SingleOrDefault(o => o.OrgName == newOrgName) != null)
        {
            throw new DuplicateNameException($"An organization named {newOrgName} already exists.");
        }

        org.OrgName = newOrgName;
        _context.SaveChanges();
    }

    /// <summary>
    /// Writes only the EsriKey column, stores null or empty as an empty string, and saves
    /// immediately.
    /// </summary>
    private void UpdateOrganizationKey(Organization org, string newKey)
    {
        org.EsriKey = string.IsNullOrEmpty(newKey) ? string.Empty : newKey;
        _context.SaveChanges();
    }

    #endregion // IOrganizationService functions

    #region External Helpers

    /// <summary>
    /// GetInt32 excludes its upper bound, so IDs run from 100000 to 99999999, which is six to eight
    /// digits. For example, a draw of 4271935 becomes "4271935", and it is drawn again whenever a
    /// saved organization already uses that ID.
    /// </summary>
    public static string GenerateExternalId(DataContext dataContext)
    {
        string externalId;
        // loop until we find an unused external id
        do
        {
            externalId = RandomNumberGenerator.GetInt32(100000, 100000000).ToString();
        }
        while (dataContext.Organizations.Any(org => org.ExternalId == externalId));

        return externalId;
    }
    #endregion // External Helpers
}
