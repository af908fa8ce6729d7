/*
 * Settings for EmailNotifier: Azure AD app credentials, the sending mailbox and a
 * semicolon-separated recipient list. All but Recipients must be non-blank.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Email
{
    public class EmailNotifierConfig
    {
        // Following 3 is from Azure AD
        public string Office365ActiveDirectoryClientId { get; set; }
        public string Office365ActiveDirectoryTenantId { get; set; }
        public string Office365ActiveDirectoryClientSecret { get; set; }

        public string FromEmailAddress { get; set; }
        public string Recipients { get; set; }
    }
}
