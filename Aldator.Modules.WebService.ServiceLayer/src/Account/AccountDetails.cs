using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Account;

[DataContract]
public class AccountDetails
{
    /// <summary>
    /// Gets or sets the account name.
    /// This is required and must match account naming conventions.
    /// </summary>
    [Required, DataMember(Name = "name"), Display(Name = "Account Name")]
    public string Name { get; set; }
    
    /// <summary>
    /// Gets or sets the display name of the account.
    /// This is optional and will be used for UI display purposes.
    /// If not set, the Name will be used instead.
    /// </summary>
    [DataMember(Name = "displayName"), Display(Name = "Display Name")]
    public string DisplayName { get; set; }
    
    /// <summary>
    /// Gets or sets the resource tier for the account.
    /// Determines the resource allocation level (Free, Basic, Standard, etc.).
    /// </summary>
    [DataMember(Name = "resourceTier")]
    public AccountTier ResourceTier { get; set; }
    
    /// <summary>
    /// Gets or sets the activation status of the account.
    /// Indicates whether the account is being provisioned, active, suspended, or deprovisioned.
    /// </summary>
    [DataMember(Name = "status")]
    public ActivationStatus Status { get; set; }

    /// <summary>
    /// Gets or sets the list of organization invitations that are pending for the account.
    /// Each entry is the invitee email address.
    /// </summary>
    [DataMember(Name = "pendingOrgInvitations")]
    public List<string> PendingOrgInvitations { get; set; }
}
