namespace Aldator.Modules.Common;

/// <summary>
/// A mechanism to pass context between modules and contextual metadata that is to be persisted with a message.
/// </summary>
public enum MessageType : short
{
    Unknown,
    Message
}
