using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Specifies the time interval type.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TimeIntervalUnit
    {
        /// <summary>
        /// Interval in milliseconds.
        /// </summary>
        [EnumMember(Value = "Milliseconds")]
        Milliseconds,
        /// <summary>
        /// Interval in seconds.
        /// </summary>
        [EnumMember(Value = "Seconds")]
        Seconds,
        /// <summary>
        /// Interval in minutes.
        /// </summary>
        [EnumMember(Value = "Minutes")]
        Minutes,
        /// <summary>
        /// Interval in hours.
        /// </summary>
        [EnumMember(Value = "Hours")]
        Hours,
        /// <summary>
        /// Each item, rather than a time interval.
        /// </summary>
        [EnumMember(Value = "Each")]
        Each
    }
}
