/*
 * Account entity linked to organizations only through AccountOrganization rows. DataContext makes
 * AccountName unique, so saving a second account with the same name fails, and JsonIgnore keeps
 * the membership collection out of JSON.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    public class Account
    {
        public int AccountId { get; set; }
        [Display(Name = "Account Name")]
        public string AccountName { get; set; }
               
        [Display(Name="Display Name")]
        public string DisplayName { get; set; }

        [JsonIgnore]
        public ICollection<AccountOrganization> AccountOrganizations { get; set; }
    }
}
