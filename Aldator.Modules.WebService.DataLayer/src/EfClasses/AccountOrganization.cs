/*
 * Join row between one account and one organization, carrying the membership's role and invitation
 * state. DataContext keys it on (AccountId, OrganizationId), so an account holds at most one
 * membership per organization, and it gives InvitationCode a unique index.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public class AccountOrganization
    {
        // Composite primary key (AccountId, OrganizationId)
        public int AccountId { get; set; }
        public Account Account { get; set; }
        
        public int OrganizationId { get; set; }
        public Organization Organization { get; set; }

        public MembershipRole MembershipRole { get; set; }
        public InvitationStatus InvitationStatus { get; set; }

        [MaxLength(100)] // Ensure invitation tokens have reasonable size limits
        public string InvitationCode { get; set; }
        public DateTime? InviteSent { get; set; }
    }
}
