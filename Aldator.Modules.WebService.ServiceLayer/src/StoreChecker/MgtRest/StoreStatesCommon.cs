/*
 * Defines the store and host status values that are exchanged as JSON. The StringEnumConverter
 * writes each member as its EnumMember text rather than as a number. Changing a member's
 * EnumMember text therefore changes the JSON it reads and writes.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Aldator.Modules.WebService.ServiceLayer.StoreChecker.MgtRest;

[DataContract]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum StoreStatus
{
    [EnumMember(Value = "Unknown")] Unknown,
    [EnumMember(Value = "Inactive")] Inactive,
    [EnumMember(Value = "Active")] Active,
    /// <summary>
    /// Serialized as "Read-Only", not "ReadOnly".
    /// </summary>
    [EnumMember(Value = "Read-Only")] ReadOnly,
    [EnumMember(Value = "Not Ready")] NotReady,
    /// <summary>
    /// Serialized as "No connection string".
    /// </summary>
    [EnumMember(Value = "No connection string")] NoConnString
}

[DataContract]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum HostStatus
{
    [EnumMember(Value = "Unknown")] Unknown,
    [EnumMember(Value = "Inactive")] Inactive,
    [EnumMember(Value = "Joining")] Joining,
    [EnumMember(Value = "Active")] Active,
    [EnumMember(Value = "Leaving")] Leaving,
    [EnumMember(Value = "Isolated")] Isolated,
    [EnumMember(Value = "Not Ready")] NotReady,
    [EnumMember(Value = "Disconnected")] Disconnected
}
