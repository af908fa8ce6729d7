/*
 * Holds one external organization id string, set once by the constructor and then read-only.
 */
namespace Aldator.Modules.WebService.ServiceLayer
{
    public struct ExternalOrganizationKey
    {
        public string ExtOrgId { get; }

        public ExternalOrganizationKey(string extOrgId)
        {
            ExtOrgId = extOrgId;
        }
    }
}
