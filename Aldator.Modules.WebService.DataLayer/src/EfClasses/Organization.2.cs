/*
 * Organization is the top-level entity: it owns deployments and links to accounts through
 * AccountOrganization rows, with its tier and activation status taken from enums in ReferenceData.
 * Display attributes supply the UI labels.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public enum OrgType
    {
        Personal,
        Group
    }

    public class Organization
    {
        public int OrganizationId { get; set; }
        [Required]
        [Display(Name = "Org Name")]
        public string OrgName { get; set; }
        [Display(Name = "Type")]
        public OrgType OrgType { get; set; }
        /// <summary>
        /// AccountTier starts at 1 and this property has no initializer, so a new Organization
        /// holds 0 until a tier is set; ActivationStatus behaves the same.
        /// </summary>
        [Display(Name = "Tier")]
        public AccountTier ResourceTier { get; set; }
        [Display(Name = "Status")]
        public ActivationStatus ActivationStatus { get; set; }
        [Display(Name = "External ID")]
        public string ExternalId { get; set; }  // Use for identity service user store org Id
        [Display(Name = "EsriKey")]
        public string EsriKey { get; set; }
        [Display(Name = "OpenAIKey")]
        public string OpenAIKey { get; set; }

        public ICollection<AccountOrganization> OrganizationAccounts { get; set; }  // Navigation property
        public ICollection<Deployment> Deployments { get; set; }  // Navigation property
    }
}
