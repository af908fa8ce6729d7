using Microsoft.EntityFrameworkCore;
using Aldator.Client;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using System.Security.Cryptography;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.ServiceLayer.Organization
{
    public class OrganizationDetails
    {
        [Required]
        [Display(Name="Org Name")]
        public string OrgName { get; set; }

        [Display(Name="Type")]
        public OrgType OrgType { get; set; }

        [Display(Name="Tier")]
        public AccountTier ResourceTier { get; set; }

        [Display(Name="Status")]
        public ActivationStatus ActivationStatus { get; set; }

        [Display(Name="Id")]
        public string ExternalId { get; set; }
    }

    public struct OrganizationMember
    {
        public string AccountName { get; set; }

        /// <summary>
        /// The display name for this user. This should match the user's AAD profile, if present.
        /// </summary>
        public string DisplayName { get; set; }

        public MembershipRole MembershipRole { get; set; }

        public InvitationStatus InvitationStatus { get; set; }
    }

    public struct OrganizationMemberRPC
    {
        public string AccountName { get; set; }

        /// <summary>
        /// The display name for this user. This should match the user's AAD profile, if present.
        /// </summary>
        public string DisplayName { get; set; }

        public MembershipRole MembershipRole { get; set; }

        /// <summary>
        /// The RP Code for this user. This should correspond to the UserId on the server.
        /// </summary>
        public string RPCode { get; set; }
    }
}
