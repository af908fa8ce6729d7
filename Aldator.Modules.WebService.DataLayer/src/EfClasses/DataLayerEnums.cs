/*
 * Defines the enum values the data model stores and exchanges: organization type, tier and
 * activation state, deployment and module kinds, connector, exporter and module status, AI message
 * kinds, aggregates, invitations, roles, resource kinds and simulation commands. Entity Framework
 * stores enums as their integer values by default, so reordering or renumbering members changes
 * the meaning of existing rows. Enums with a string converter are written as text, using
 * EnumMember values where present.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    /// <summary>
    /// Without explicit values, members count from 0, so Disabled is 0 and is also the default for
    /// a new Deployment.
    /// </summary>
    public enum HealthCheck
    {
        Disabled,
        Enabled,
    }
    public enum IdentityServiceProviderType
    {
        Unspecified,
        AldaTorIdentityService,
        AzureB2C,
        IdentityServer,
        AzureActiveDirectory,
    }
    public enum ProductName
    {
        Unspecified,
        DigitalTwins,
        ActiveCaching,
    }
    public enum DeploymentType
    {
        Unspecified,
        Azure,
        OnPrem,
        Development,
    }
    [DataContract]
    public enum OrgType
    {
        Personal,
        Group,
    }
    /// <summary>
    /// Specifies level of resoures allocated to an organization
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [DataContract]
    public enum AccountTier
    {
        /// <summary>
        /// Numbering starts at 1, so default(AccountTier) is 0 and names no member; Newtonsoft's
        /// StringEnumConverter writes such a value as the number 0. The same holds for
        /// ActivationStatus, AggregateFunctionType and the status enums below.
        /// </summary>
        [EnumMember(Value = "Silver")]
        [System.ComponentModel.Description("Silver")]
        Silver = 1,
        [EnumMember(Value = "Gold")]
        [System.ComponentModel.Description("Gold")]
        Gold = 2,
        [EnumMember(Value = "Platinum")]
        [System.ComponentModel.Description("Platinum")]
        Platinum = 3,
        [EnumMember(Value = "Free")]
        [System.ComponentModel.Description("Free")]
        Free = 4,
        [EnumMember(Value = "NotApplicable")]
        [System.ComponentModel.Description("Not Applicable")]
        NotApplicable = 5,
    };

    [JsonConverter(typeof(StringEnumConverter))]
    [DataContract]
    public enum ActivationStatus
    {
        [EnumMember(Value = "Active")]
        Active = 1,
        [EnumMember(Value = "Suspended")]
        Suspended = 2,
        [EnumMember(Value = "Pending")]
        Pending = 3,
    };

    [DataContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AiMessageType
    {
        /// <summary>
        /// There are no EnumMember values, so the converter writes the member names as they are,
        /// such as "NewQuery".
        /// </summary>
        Trend,
        Anomaly,
        NewQuery,
        NewWidget,
        Error,
    }
    [DataContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AggregateFunctionType
    {
        [EnumMember(Value = "min")]
        Min = 1,
        [EnumMember(Value = "max")]
        Max = 2,
        [EnumMember(Value = "average")]
        Average = 3,
        [EnumMember(Value = "count")]
        Count = 4,
        [EnumMember(Value = "sum")]
        Sum = 5,
    }
    [DataContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ModuleStatus
    {
        /// <summary>
        /// Written with a space as "Not Deployed", matching ConnectionStatus.NotDeployed.
        /// </summary>
        [EnumMember(Value = "Not Deployed")]
        NotDeployed = 1,
        [EnumMember(Value = "Running")]
        Running = 2,
        [EnumMember(Value = "Error")]
        Error = 3,
        [EnumMember(Value = "Unknown")]
        Unknown = 4,
    }

    [DataContract]
    public enum InvitationStatus
    {
        Invited = 0,
        Accepted = 1,
    }

    public enum MembershipRole
    {
        User = 1,
        Administrator = 2
    }

    [DataContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectionStatus
    {
        [EnumMember(Value = "Not Deployed")]
        NotDeployed = 1,
        [EnumMember(Value = "Running")]
        Running = 2,
        [EnumMember(Value = "Disabled")]
        Disabled = 3,
        [EnumMember(Value = "Error")]
        Error = 4,
        [EnumMember(Value = "Unknown")]
        Unknown = 5,
        [EnumMember(Value = "Initializing")]
        Initializing = 6,
    }

    [DataContract]
    public enum DataExporterStatus
    {
        /// <summary>
        /// It has EnumMember values but no string converter, so Newtonsoft writes the numbers 1 and
        /// 2 by default.
        /// </summary>
        [EnumMember(Value = "Inactive")]
        Inactive = 1,
        [EnumMember(Value = "Active")]
        Active = 2
    }

    public enum ResourceFileType
    {
        ModelZip,
        InstanceCsv,
        TrainedMLAlgorithmZip,
    }
    public enum ResourceType
    {
        MapIcon,
        KafkaFilter
    }


    [DataContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ModuleType
    {
        /// <summary>
        /// Members count from 0 (Msg 0, Api 1, Dt 2), which is what Entity Framework stores by
        /// default.
        /// </summary>
        [EnumMember(Value = "Msg")]
        Msg,
        [EnumMember(Value = "Api")]
        Api,
        [EnumMember(Value = "Dt")]
        Dt,
    }

    /// <summary>
    /// A command to change the state of a simulation.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum SimulationCommand
    {
        /// <summary>
        /// JsonStringEnumConverter writes member names such as "Pause"; each EnumMember value
        /// equals its name, so a serializer that reads EnumMember gives the same text.
        /// </summary>
        [EnumMember(Value = "Enable")]
        Enable,
        [EnumMember(Value = "Disable")]
        Disable,
        [EnumMember(Value = "Start")]
        Start,
        [EnumMember(Value = "Pause")]
        Pause,
        [EnumMember(Value = "Resume")]
        Resume,
        [EnumMember(Value = "Stop")]
        Stop,
    }
}
