/*
 * Holds the fields a request to add an organization member supplies: a user id, a display name, a
 * password and a membership role.
 */
using Microsoft.EntityFrameworkCore;
using Aldator.Client;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.Organization
{
    public class NewMemberRequest
    {
        public string UserId { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public MembershipRole MembershipRole { get; set; }
    }
}
