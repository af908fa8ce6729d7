/*
 * Holds an organization's two API key strings; unset keys stay null.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Organization
{
    public class OrganizationKeys
    {
        public string EsriKey { get; set; }

        public string OpenAIKey { get; set; }
    }
}
