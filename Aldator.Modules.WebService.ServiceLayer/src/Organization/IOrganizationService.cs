/*
 * Declares organization management: creating and renaming organizations, storing and reading
 * external API keys, and adding, removing, updating and listing members. Most calls identify the
 * organization by name or by an ExternalOrganizationKey, and all of them are synchronous. The
 * ExternalApiKeys enum selects which stored key GetExternalApiKeys returns.
 */
using System.Collections.Generic;
using Aldator.Modules.WebService.DataLayer.EfClasses;
namespace Aldator.Modules.WebService.ServiceLayer.Organization;

/// <summary>
/// Esri and OpenAI take the implicit values 0 and 1.
/// </summary>
public enum ExternalApiKeys 
{
    Esri ,
    OpenAI 
}

public interface IOrganizationService
{
    // Setting
    IEnumerable<MembershipDetail> GetOrganizations(string accountName);
    void CreateOrganization(string orgName, string initialAdminAccount);
    /// <summary>
    /// This overload also sets the account tier and the activation status at creation.
    /// </summary>
    void CreateOrganization(string orgName, string initialAdminAccount, AccountTier resourceTier, ActivationStatus activationStatus);
    OrganizationDetails GetOrganizationDetails(string accountName, string orgName);
    OrganizationDetails GetOrganizationDetails(string accountName, ExternalOrganizationKey externalOrganizationKey);
    void UpdateOrganizationName(string accountName, string oldOrgName, string newOrgName);
    void UpdateOrganizationName(string accountName, ExternalOrganizationKey externalOrganizationKey, string newOrgName);
    void UpdateExternalApiKeys(string accountName, ExternalOrganizationKey externalOrganizationKey,
        ExternalApiKeysUpdate externalKeysUpdate);

    /// <summary>
    /// Returns one key as a string, selected by keyType.
    /// </summary>
    string GetExternalApiKeys(string accountName, ExternalOrganizationKey externalOrganizationKey, ExternalApiKeys keyType);

    // Adding, removing, or updating members
    void AddNewMember(string accountName, ExternalOrganizationKey externalOrganizationKey, NewMemberRequest request);
    /// <summary>
    /// AddNewMember takes a single NewMemberRequest, while AddMembers accepts any number of member
    /// names through params, including none.
    /// </summary>
    void AddMembers(string accountName, string orgName, params string[] memberNames);
    void AddMembers(string accountName, ExternalOrganizationKey externalOrganizationKey, params string[] memberNames);
    /// <summary>
    /// Removing members also requires a DeploymentType argument.
    /// </summary>
    void RemoveMembers(string accountName, string orgName, DeploymentType deploymentType, params string[] memberNames);
    void RemoveMembers(string accountName, ExternalOrganizationKey externalOrganizationKey,DeploymentType deploymentType, params string[] memberNames); 
    /// <summary>
    /// membershipRole is nullable, so a caller can pass null for it.
    /// </summary>
    void UpdateMember(string accountName, string orgName, string memberName, string newDisplayName, MembershipRole? membershipRole);
    void UpdateMember(string accountName, ExternalOrganizationKey externalOrganizationKey, string memberName, string newDisplayName, MembershipRole? membershipRole); 

    // Getting
    IEnumerable<OrganizationMember> GetMembers(string accountName, string orgName);
    IEnumerable<OrganizationMember> GetMembers(string accountName, ExternalOrganizationKey externalOrganizationKey);
    /// <summary>
    /// GetMember returns an OrganizationMemberRPC, a different type from the OrganizationMember
    /// items that GetMembers returns.
    /// </summary>
    OrganizationMemberRPC GetMember(string accountName, string orgName, string memberName);
    OrganizationMemberRPC GetMember(string accountName, ExternalOrganizationKey externalOrganizationKey, string memberName);
}
