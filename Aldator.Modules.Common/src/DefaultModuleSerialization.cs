/*
 * The serialization modules use for their objects when none is configured: System.Text.Json with
 * its default options.
 */
using System.Text.Json;

namespace Aldator.Modules.Common;

public static class DefaultModuleSerialization
{
    public static void Serialize<T>(T obj, Stream stream) => JsonSerializer.Serialize(stream, obj);

    public static T Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream);
}
