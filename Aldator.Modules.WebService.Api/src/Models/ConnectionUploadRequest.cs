/*
 * Carries the form fields of a connection upload, including an optional file, and converts the
 * textual Status into the data layer's ConnectionStatus enum. The conversion matches the text
 * against each enum member's EnumMember attribute value rather than against the member's name.
 */
using Microsoft.AspNetCore.Http;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Reflection;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.Api.Models
{
    /// <summary>
    /// Request model for uploading a connection.
    /// </summary>
    public class ConnectionUploadRequest
    {
        /// <summary>
        /// The required name for the connection.
        /// </summary>
        public string ConnectionName { get; set; }

        ///<summary>
        /// Status
        /// </summary>
        public string Status { get; set; }

        ///<summary>
        /// Type
        /// </summary>
        public string Type { get; set; }

        ///<summary>
        /// OptionalFile
        /// </summary>
        public IFormFile? OptionalFile { get; set; }

        /// <summary>
        /// A flag indicating whether the connection is a digital twin.
        /// </summary>
        public bool IsDigitalTwin { get; set; }

        /// <summary>
        /// Gets the connection status so it can be saved in the database.
        /// </summary>
        /// <param name="connectionState"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static ConnectionStatus GetConnectionStatus(string connectionState)
        {
            // Null and empty input are rejected up front. Whitespace is not rejected here and
            // simply fails to match below.
            if (string.IsNullOrEmpty(connectionState))
            {
                throw new ArgumentException("The provided string cannot be empty.");
            }

            return ParseEnumMember<DataLayer.EfClasses.ConnectionStatus>(connectionState);
        }

        private static T ParseEnumMember<T>(string value) where T : struct, Enum
        {
            // The members of an enum are the public static fields of its type. The loop checks
            // each one, and the first whose EnumMember Value equals the input wins.
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                // Check if the field has the EnumMemberAttribute
                if (field.GetCustomAttribute<EnumMemberAttribute>(false) is EnumMemberAttribute enumMemberAttribute)
                {
                    // Compare the attribute value with the input string
                    if (enumMemberAttribute.Value == value)
                    {
                        // Return the corresponding enum value
                        return (T)field.GetValue(null)!;
                    }
                }
            }
            // This is reached when no member matches. The comparison is exact and case-sensitive,
            // and members without EnumMember never match. So for a member marked with Value
            // "active", the text "active" parses, but "Active" throws here.
            throw new ArgumentException($"No enum member with EnumMemberAttribute.Value '{value}' found in enum '{typeof(T).Name}'.");
        }
    }
}
