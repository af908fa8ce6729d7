/*
 * Describes a message event posted to a module: the target module and instance, an optional verb,
 * the sender's app ID and the message time. It travels as camel-case JSON beside the packed messages.
 */
using System.Text.Json;

namespace Aldator.Modules.Common;

public class MessageModuleEventInfo
{
    public required string TargetModuleName { get; set; }
    public required string TargetId { get; set; }
    public string Verb { get; set; }
    public uint SenderAppId { get; set; }
    public long Timestamp { get; set; }

    public string ToJsonString() => JsonSerializer.Serialize(this, MsgModuleSourceGenerationContext.Default.MessageModuleEventInfo);
}
