/*
 * Raw module JSON held as a JObject beside two unsigned numeric fields, serialized under their
 * property names.
 */
using Newtonsoft.Json.Linq;

namespace Aldator.Modules.WebService.DataLayer.GridModels;

public class ModuleInstance
{
    public uint SourceNamespaceAppId { get; set; }
    public uint PayloadLength { get; set; }
    public JObject Module { get; set; }
}
