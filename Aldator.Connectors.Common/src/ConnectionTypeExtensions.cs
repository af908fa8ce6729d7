/*
 * Maps ConnectionType values to and from display strings and groups them by provider category,
 * using reflection over the attributes on the enum members. GetConnectionCategories walks
 * ConnectionConstants.ProviderTypes and asks GetConnectionTypesForCategory for the enum members
 * that carry each category's attribute type. It then turns those members into
 * ConnectionTypeDescription lists for a UI. GetMessagingConnectionTypes and HasCategory use the
 * same attribute check. GetEnumMemberValue reads the EnumMember attribute value from any enum
 * member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Aldator.Connectors.Common
{
    public static class ConnectionTypeExtensions
    {
        /// <summary>
        /// These strings serve both as the _stringMap values and as the switch cases in
        /// FromUiFriendlyString, so editing one changes both directions of the mapping.
        /// </summary>
        private const string UNSPECIFIED = "Unspecified";
        private const string AZURE_IOT = "Azure IoT Hub";
        private const string AZURE_KAFKA = "Azure Kafka";
        private const string ONPREM_KAFKA = "OnPrem Kafka";
        private const string AWS_SQS = "Amazon Simple Queue Service";
        private const string MSG_REC = "Message Recording";

        //for UI string
        private static readonly Dictionary<ConnectionType, string> _stringMap =
            new Dictionary<ConnectionType, string>
            {
                {ConnectionType.Unspecified, UNSPECIFIED},
                {ConnectionType.AzureIoTHub, AZURE_IOT},
                {ConnectionType.AzureKafka, AZURE_KAFKA},
                {ConnectionType.OnPremKafka, ONPREM_KAFKA},
                {ConnectionType.SimpleQueueService, AWS_SQS},
                {ConnectionType.MessageRecording, MSG_REC}
            };

        /// <summary>
        /// Values missing from _stringMap fall back to Enum.ToString(), which gives the member
        /// name, or the number for an unnamed value.
        /// </summary>
        public static string ToUiFriendlyString(this ConnectionType value)
        {
            if (!_stringMap.TryGetValue(value, out var str))
                return value.ToString();
            return str;
        }

        /// <summary>
        /// The extended value is ignored, and the result depends only on the string. Matching is
        /// exact and case-sensitive, so "azure iot hub", null or any unknown text returns
        /// Unspecified.
        /// </summary>
        public static ConnectionType FromUiFriendlyString(this ConnectionType value, string friendlyConnectionTypeAsString)
        {
            switch (friendlyConnectionTypeAsString)
            {
                case UNSPECIFIED:
                    return ConnectionType.Unspecified;
                case AZURE_IOT:
                    return ConnectionType.AzureIoTHub;
                case AZURE_KAFKA:
                    return ConnectionType.AzureKafka;
                case ONPREM_KAFKA:
                    return ConnectionType.OnPremKafka;
                case AWS_SQS:
                    return ConnectionType.SimpleQueueService;
                case MSG_REC:
                    return ConnectionType.MessageRecording;
                default:
                    return ConnectionType.Unspecified;
            }
        }

        public static List<ConnectionCategory> GetConnectionCategories()
        {
            var connCategories = new List<ConnectionCategory>();
            foreach (var cp in ConnectionConstants.ProviderTypes)
            {
                var connProviderCat = new ConnectionCategory();
                // cp.GetType() is the attribute class itself, for example Messaging, and that
                // class is what Attribute.IsDefined looks for on each enum member.
                var connTypes = GetConnectionTypesForCategory(cp.GetType());
                connProviderCat.AvailableConnectionTypes = new List<ConnectionTypeDescription>();
                //create desc objects for UI
                foreach (var ct in connTypes)
                {
                    // Unspecified and MessageRecording are left out of the UI list even when they
                    // carry the category attribute.
                    switch (ct)
                    {
                        case ConnectionType.Unspecified:
                        case ConnectionType.MessageRecording:
                            break;
                        default:
                            var cd = new ConnectionTypeDescription
                            {
                                Name = ConnectionTypeExtensions.ToUiFriendlyString(ct),
                                Value = (int) ct
                            };
                            connProviderCat.AvailableConnectionTypes.Add(cd);
                            break;
                    }
                }

                connProviderCat.Name = cp.Name;
                connProviderCat.Description = cp.Description;
                connCategories.Add(connProviderCat);
            }

            return connCategories;
        }

        private static List<ConnectionType> GetConnectionTypesForCategory(Type category)
        {
            var connTypes = new List<ConnectionType>();
            Type type = typeof(ConnectionType);
            foreach (ConnectionType connType in Enum.GetValues(type))
            {
                // GetMember returns an empty array when no public member has that name, and the
                // next check skips that case.
                var memInfo = type.GetMember(connType.ToString());
                if (memInfo == null || memInfo.Length <= 0)
                {
                    continue;
                }

                // Only the first matching member is checked. IsDefined also matches attributes
                // derived from category, so passing typeof(ProviderCategory) would select members
                // tagged with any category.
                if (Attribute.IsDefined(memInfo[0], category)) connTypes.Add(connType);
            }

            return connTypes;
        }

        /// <summary>
        /// Returns all connection types that support publishing/subscribing or otherwise interacting with message hubs.
        /// </summary>
        public static List<ConnectionType> GetMessagingConnectionTypes()
        {
            return GetConnectionTypesForCategory(typeof(Messaging));
        }

        /// <summary>
        /// Runs the same attribute check as GetConnectionTypesForCategory for a single value, and
        /// returns false when the value has no named member.
        /// </summary>
        public static bool HasCategory(this ConnectionType connectionType, Type category)
        {
            var memInfo = typeof(ConnectionType).GetMember(connectionType.ToString());
            if (memInfo != null && memInfo.Length > 0)
            {
                if (Attribute.IsDefined(memInfo[0], category)) return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the declared member whose name equals value.ToString() and returns the Value of
        /// its EnumMemberAttribute. It returns null when no member matches or the member has no
        /// such attribute.
        /// </summary>
        public static string GetEnumMemberValue<T>(this T value) where T : Enum
        {
            return typeof(T)
                .GetTypeInfo()
                .DeclaredMembers
                .SingleOrDefault(x => x.Name == value.ToString())
                ?.GetCustomAttribute<EnumMemberAttribute>(false)
                ?.Value;
        }
    }
}
