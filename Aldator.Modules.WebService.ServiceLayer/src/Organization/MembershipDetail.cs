/*
 * Carries one organization membership as a value, pairing the organization's name, type and
 * external id with the member's role and invitation status.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Organization
{
    /// <summary>
    /// As a struct, each assignment copies it.
    /// </summary>
    public struct MembershipDetail
    {
        public string OrganizationName { get; set; }
        public MembershipRole MembershipRole { get; set; }
        public OrgType OrganizationType { get; set; }
        public InvitationStatus InvitationStatus { get; set; }
        public string ExternalId { get; set; }
    }
}
