/*
 * Contract for keeping authorization codes, each fetched and removed by its code string.
 */
using Aldator.Modules.WebService.ServiceLayer.Auth;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public interface IAuthorizationCodeStore
    {
        bool Save(string code, AuthorizationCode info);
        AuthorizationCode Get(string code);
        bool Remove(string code);
    }
}
