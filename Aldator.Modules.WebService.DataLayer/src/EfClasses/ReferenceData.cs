/*
 * Enums shared by the entities; most carry a StringEnumConverter and EnumMember text, so JSON
 * holds words rather than numbers. Numbering differs between them: some start at 1, others at the
 * default 0, and one name can sit at different numbers (Error is 3 in ModuleStatus but 4 in
 * AiMessageType), so cast only within one enum.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ActivationStatus
    {
        [EnumMember(Value = "Active")]
        Active = 1,
        [EnumMember(Value = "Suspended")]
        Suspended = 2,
        [EnumMember(Value = "Pending")]
        Pending = 3
    }

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum AccountTier
    {
        /// <summary>
        /// Silver is pinned to 1, so Gold becomes 2 and Platinum 3; Description repeats the name
        /// for code that reads DescriptionAttribute.
        /// </summary>
        [EnumMember(Value = "Silver")]
        [Description("Silver")]
        Silver = 1,
        [EnumMember(Value = "Gold")]
        [Description("Gold")]
        Gold,
        [EnumMember(Value = "Platinum")]
        [Description("Platinum")]
        Platinum
    }

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ModuleType
    {
        [EnumMember(Value = "Msg")]
        Msg,
        [EnumMember(Value = "Api")]
        Api
    }

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TargetRuntime
    {
        /// <summary>
        /// The EnumMember text differs from the names, e.g. DotNet serializes as "dotnet" and Java
        /// as "java"; DotNetCore ends up as 5.
        /// </summary>
        [EnumMember(Value = "dotnet")]
        DotNet = 1,
        [EnumMember(Value = "java")]
        Java,
        [EnumMember(Value = "JavaScript")]
        JavaScript,
        [EnumMember(Value = "RulesEngine")]
        RulesEngine,
        [EnumMember(Value = "DotNetCore")]
        DotNetCore
    }

    /// <summary>
    /// Numbered like ConnectionStatus but without Disabled, so Error is 3 here and 4 there.
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ModuleStatus
    {
        [EnumMember(Value = "Not Deployed")]
        NotDeployed = 1,
        [EnumMember(Value = "Running")]
        Running = 2,
        [EnumMember(Value = "Error")]
        Error = 3,
        [EnumMember(Value = "Unknown")]
        Unknown = 4
    }

    [DataContract]
    public enum InvitationStatus
    {
        Invited,
        Accepted
    }

    /// <summary>
    /// Carries no serialization attributes; User is 1 and Administrator 2, leaving 0 unnamed.
    /// </summary>
    public enum MembershipRole
    {
        User = 1,
        Administrator = 2
    }

    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum AggregateFunctionType
    {
        /// <summary>
        /// JSON holds the lower-case text such as "average"; Min is 1 and Sum 5.
        /// </summary>
        [EnumMember(Value = "min")]
        Min = 1, 
        [EnumMember(Value = "max")]
        Max, 
        [EnumMember(Value = "average")]
        Average, 
        [EnumMember(Value = "count")]
        Count, 
        [EnumMember(Value = "sum")]
        Sum
    }

    /// <summary>
    /// With no EnumMember values the converter writes member names as they stand, e.g. NewQuery as
    /// "NewQuery"; Trend is 0.
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum AiMessageType
    {
        Trend,
        Anomaly,
        NewQuery,
        NewWidget,
        Error
    }
}
