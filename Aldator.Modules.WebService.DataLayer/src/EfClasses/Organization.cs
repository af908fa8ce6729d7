/*
 * Models an organization: its name, type, resource tier, activation status, external id, stored
 * service keys, member accounts and deployments.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public partial class Organization
    {
        public int OrganizationId { get; set; }
        [Required()]
        [Display(Name = "Org Name")]
        public string OrgName { get; set; }
        [Display(Name = "Type")]
        public OrgType OrgType { get; set; }
        /// <summary>
        /// AccountTier and ActivationStatus start at 1, so a new instance holds 0, which names no
        /// member until it is set.
        /// </summary>
        [Display(Name = "Tier")]
        public AccountTier ResourceTier { get; set; }

        [Display(Name = "Status")]
        public ActivationStatus ActivationStatus { get; set; }

        [Display(Name = "External ID")]
        public string ExternalId { get; set; }
        [Display(Name = "EsriKey")]
        public string EsriKey { get; set; }

        [Display(Name = "OpenAIKey")]
        public string OpenAIKey { get; set; }

        public ICollection<AccountOrganization> OrganizationAccounts { get; set; }
        public ICollection<Deployment> Deployments { get; set; }
    }
}
