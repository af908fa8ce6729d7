/*
 * Defines the operator that joins expressions in a WHERE clause; StringEnumConverter with
 * DataContract makes JSON carry each member's EnumMember text instead of its number 1 to 3.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace Aldator.Modules.WebService.ServiceLayer
{
    /// <summary>
    /// Operators to apply when combining expressions in a WHERE clause.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    [DataContract]
    public enum WhereOperator
    {
        [EnumMember(Value = "")]            // NOTE: Using an empty string is a bit of a hack! 
        None = 1,                           // The StringEnumConverter uses the EnumMember Value to aid in serialization. The empty string is such
        [EnumMember(Value = "And")]         // that a single (no and/or) operator in an expression is null (none)
        And = 2,
        [EnumMember(Value = "Or")]
        Or = 3
    };
}
