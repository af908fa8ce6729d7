/*
 * Organization entity that deployments and account memberships point to. DataContext makes OrgName
 * and ExternalId unique, and JsonIgnore keeps both collections out of JSON so membership links
 * cannot loop back into the organization.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public class Organization
    {
        public int OrganizationId { get; set; }

        [Display(Name = "Organization Name")]
        public string OrgName { get; set; }
               
        [Display(Name = "External Id")]
        public string ExternalId { get; set; }

        //collections links
        [JsonIgnore]
        public ICollection<Deployment> Deployments { get; set; }
        [JsonIgnore]
        public ICollection<AccountOrganization> AccountOrganizations { get; set; }
    }
}
