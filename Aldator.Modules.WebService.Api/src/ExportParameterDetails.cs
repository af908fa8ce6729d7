/*
 * Describes one export setting with its name, input type, required flag and help text.
 */
namespace Aldator.Modules.WebService.Api
{
    public class ExportParameterDetails
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
    }
}
