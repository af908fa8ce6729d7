/*
 * Contract for account management: creating an account alone or into a named organization, reading
 * its details and default organization, checking activation, renaming and deleting.
 */
using DataLayerEfClasses = Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Account
{
    public interface IAccountService
    {
        void AddNewAccount(AccountDetails account);
        void AddNewAccount(AccountDetails account, string orgToAddIn, DataLayerEfClasses.DeploymentType deploymentType);
        void DeleteAccount(string userName);
        AccountDetails GetAccountDetails(string userName);
        DataLayerEfClasses.Organization GetDefaultOrganization(string userName);
        bool IsActive(string userName);
        void UpdateDisplayName(string userName, string newDisplayName);
    }
}
