/*
 * Base class for named exporters, each exporting one ExporterWorkItem for a widget name.
 */
namespace Aldator.Connectors.Common.Exporters
{
    public abstract class Exporter
    {
        public abstract string Name { get; set; }

        public abstract void Export(string widgetName, ExporterWorkItem item);
    }
}
