/*
 * Two plain data holders for an organization's external API keys: an update carrying which key to
 * change and its new value, and a response carrying both key strings.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.ServiceLayer.Organization
{
    public class ExternalApiKeysUpdate
    {
        public ExternalApiKeys KeyType { get; set; }
        public string NewValue { get; set; }

    }

    public class ExternalApiKeysResponse
    {
        public string OpenAIKey { get; set; }
        public string EsriKey { get; set; }
    }
}
