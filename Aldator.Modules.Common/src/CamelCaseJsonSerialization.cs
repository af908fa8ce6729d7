/*
 * System.Text.Json serialization with camel-case property names, for grid objects and JSON text
 * shared with the web service.
 */
using System.Text.Json;

namespace Aldator.Modules.Common;

public static class CamelCaseJsonSerialization
{
    private static readonly JsonSerializerOptions _options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public static void Serialize<T>(T obj, Stream stream) => JsonSerializer.Serialize(stream, obj, _options);

    public static T Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream, _options);

    public static string Serialize<T>(this T obj) => JsonSerializer.Serialize(obj, _options);

    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, _options);
}
