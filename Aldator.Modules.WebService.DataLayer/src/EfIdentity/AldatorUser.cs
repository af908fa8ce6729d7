/*
 * Identity user with one added IsEnabled flag, mapped as an extra column.
 */
using Microsoft.AspNetCore.Identity;

namespace Aldator.Modules.WebService.DataLayer.EfIdentity;

public class AldatorUser : IdentityUser
{
    public bool IsEnabled { get; set; }
}
