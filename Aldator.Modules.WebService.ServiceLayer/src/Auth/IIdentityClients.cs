/*
 * Contract for finding a registered client app by id, or listing all.
 */
using System.Collections.Generic;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public interface IIdentityClients
    {
        IdentityClient Get(string clientId);
        IEnumerable<IdentityClient> GetAll();
    }
}
