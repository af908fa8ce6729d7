using System.Text.Json.Serialization;

namespace Aldator.Client.GridDeployment;

[JsonSerializable(typeof(InvocationGrid))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class InvocationGridJsonContext : JsonSerializerContext
{
}
