/*
 * Collects static helpers for the web API: mapping an EnumMember string back to its enum value,
 * applying pending Entity Framework migrations, checking user status strings, and describing the
 * parameters each connection type needs. The helpers share no state and can be called in any
 * order. The string overload of GetConnectionParameters first tries to turn the text into a
 * ConnectionType and, on success, uses the fixed tables in the enum overload; any other text goes
 * to the persistence provider lookup instead.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Aldator.Connectors.Common;
using Aldator.Modules.Common.PersistenceProviderDefinitions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Modules.WebService.Api
{
    public static class Utilities
    {
        /// <summary>
        /// Scans the enum's public fields for an EnumMember attribute whose Value equals
        /// description exactly, using case-sensitive string equality. For an enum member declared
        /// as [EnumMember(Value = "on")] On = 1, "on" returns On, while "On" or null find no match
        /// and fall through to default(T).
        /// </summary>
        public static T GetEnumValueFromEnumMemberValue<T>(string description)
        {
            var typeOfResource = typeof(T);
            // A non-enum T is rejected at run time with ArgumentException before any reflection
            // work is done.
            if (!typeOfResource.IsEnum)
            {
                throw new ArgumentException($"{typeOfResource} is not an enum");
            }

            // GetFields returns the public fields; for an enum that is each named member plus the
            // instance value field, which carries no EnumMember attribute and so drops out of the
            // query below.
            var fields = typeOfResource.GetFields();

            // Pairs each field with each of its EnumMember attributes; fields without one yield no
            // pair.
            var resources =
                from field in fields
                from a in field.GetCustomAttributes(typeof(System.Runtime.Serialization.EnumMemberAttribute), false)
                select new { Field = field, Att = a };

            // SingleOrDefault throws InvalidOperationException if two members carry the same
            // Value, and gives null when none match.
            var memberAttribute = resources.SingleOrDefault(a => ((System.Runtime.Serialization.EnumMemberAttribute)a.Att).Value == description);

            if (memberAttribute != null)
            {
                // GetRawConstantValue returns the member's value boxed as the underlying integer
                // type; the cast unboxes it as T, which the runtime allows for an enum with that
                // underlying type.
                return (T)memberAttribute.Field.GetRawConstantValue();
            }
            // default(T) is the enum's zero value, so a miss can't be told apart from a match on a
            // member whose value is 0.
            return default(T);
        }

        /// <summary>
        /// Applies any pending migrations for context T from the application builder; failures are
        /// logged and swallowed, so the caller carries on with whatever schema the database already
        /// has.
        /// </summary>
        public static void EnsureDatabaseMigration<T>(this IApplicationBuilder app)
            where T : DbContext
        {
            // A scope is created so that a scoped registration of T can be resolved, and it is
            // disposed together with the scope.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                try
                {
                    // GetService gives null if T is not registered; the NullReferenceException
                    // this causes on the next line is caught below and logged like a migration
                    // failure.
                    var context = scope.ServiceProvider.GetService<T>();

                    context.Database.Migrate();
                }
                catch (Exception e)
                {
                    // The logger is taken from the same scope, with Program as its category.
                    var logger = scope.ServiceProvider.GetService<ILogger<Program>>();

                    logger.LogError(e, "Database Creation/Migrations failed.");
                }
            }
        }

        /// <summary>
        /// Accepts exactly "enabled" or "disabled" by ordinal, case-sensitive comparison;
        /// "Enabled", " enabled" and null all return false.
        /// </summary>
        public static bool IsSupportedStatus(string status)
        {
            if(string.CompareOrdinal(status, "enabled") == 0 ||
               string.CompareOrdinal(status, "disabled") == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only for the exact string "disabled"; null, other casing and "enabled" all give
        /// false, so an unknown status counts as not disabled.
        /// </summary>
        public static bool IsUserDisabled(string status)
        {
            if(string.CompareOrdinal(status, "disabled") == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves parameters from a type name given as text: built-in connector types go to the
        /// fixed tables in the other overload, and anything else goes to the persistence provider
        /// definitions.
        /// </summary>
        public static IEnumerable<ConnectionParameterDetails> GetConnectionParameters(string connectionType)
        {
            ConnectionType realConnectionType = default;
            // FromUiFriendlyString is called on a default value and only its return value is used;
            // a result equal to default(ConnectionType) counts as no match.
            realConnectionType = realConnectionType.FromUiFriendlyString(connectionType);
            if (realConnectionType != default)
                return GetConnectionParameters(realConnectionType);
            // Each provider parameter is copied field by field into a ConnectionParameterDetails;
            // Select is lazy, so this mapping runs only when the caller enumerates the result.
            return PersistenceProviderStatics.GetProviderParameters(connectionType)
                .Select(p => new ConnectionParameterDetails
                {
                    Description = p.Description,
                    Name = p.Name,
                    Required = p.Required,
                    Type = p.Type
                });
        }

        /// <summary>
        /// Returns a fixed list of parameter descriptions for the four built-in connector types; a
        /// new array is built on every call, so callers may change it without affecting later
        /// calls.
        /// </summary>
        public static IEnumerable<ConnectionParameterDetails> GetConnectionParameters(ConnectionType connectionType)
        {
            switch (connectionType)
            {
                // Six entries, all required except Maximum Batch Size.
                case ConnectionType.AzureIoTHub:
                    return new ConnectionParameterDetails[]
                             {
                                 new ConnectionParameterDetails { Name = "Event Hub Name",
                                                                  Type = "text", Required = true,
                                                                  Description = "The name of the Azure Event Hub" },
                                 new ConnectionParameterDetails { Name = "Event Hub Connection String",
                                                                  Type = "text", Required = true,
                                                                  Description = "Connection string for connecting to Azure Event Hub" },
                                 new ConnectionParameterDetails { Name = "Event Hub Events Endpoint",
                                                                  Type = "text", Required = true,
                                                                  Description = "Event Hub connection string in form of an Event Hub compatible endpoint" },
                                 new ConnectionParameterDetails { Name = "Storage Connection String",
                                                                  Type = "text", Required = true,
                                                                  Description = "Connection string for connecting to the Azure Storage account used by Azure IoT Hub for leasing and check-pointing" },
                                 new ConnectionParameterDetails { Name = "Consumer Group Name",
                                                                  Type = "text", Required = true,
                                                                  Description = "The name of the optional consumer group within Azure Event Hub to use for receiving events" },
                                 new ConnectionParameterDetails { Name = "Maximum Batch Size",
                                                                  Type = "text", Required = false,
                                                                  Description = "The maximum number of events (messages) that can be processed at once as one dataset" },
                             };
                // Both Kafka variants take a Topics textarea holding one moduleName,topic pair per
                // line; they differ only in how the cluster connection is supplied.
                case ConnectionType.AzureKafka:
                    return new ConnectionParameterDetails[]
                             {
                                 new ConnectionParameterDetails { Name = "Azure Connection String",
                                                                  Type = "string", Required = true,
                                                                  Description = "The Azure connection string used to set the Kafka connector grids bootstrap.servers and security." },
                                 new ConnectionParameterDetails { Name = "Topics",
                                                                  Type = "textarea", Required = true,
                                                                  Description = "Comma-separated list of MSG module names and consumer topics in the order: moduleName,topic. One module name and consumer topic pair per line." }
                             };
                case ConnectionType.OnPremKafka:
                    return new ConnectionParameterDetails[]
                                 {
                                     new ConnectionParameterDetails { Name = "On-premises Kafka connect properties",
                                                                  Type = "textarea", Required = true,
                                                                  Description = "The properties file required for a Kafka Consumer and Kafka producer to connect to an on-premises Kafka cluster. This file should include the 'bootstrap.servers' property. If this file contains key/value serializer/deserializers they will be internally overwritten to use ByteArraySerializer/ByteArrayDeserializer." },
                                     new ConnectionParameterDetails { Name = "Topics",
                                                                  Type = "textarea", Required = true,
                                                                  Description = "Comma-separated list of MSG module names and consumer topics in the order: moduleName,topic. One module name and consumer topic pair per line." }
                                 };
                // All four AWS entries are required.
                case ConnectionType.SimpleQueueService:
                    return new ConnectionParameterDetails[]
                                 {
                                     new ConnectionParameterDetails { Name = "AWS Access key",
                                                                  Type = "string", Required = true,
                                                                  Description = "The AWS access key with IAM credentials for programatic access to the Simple Queue Service Queue." },
                                     new ConnectionParameterDetails { Name = "AWS Private Key",
                                                                  Type = "string", Required = true,
                                                                  Description = "The AWS private key for the access key that has IAM credentials for programatic access to the Simple Queue Service Queue." },
                                     new ConnectionParameterDetails { Name = "AWS Queue Region",
                                                                  Type = "string", Required = true,
                                                                  Description = "The AWS region the Simple Queue Service Queue is running in." },
                                     new ConnectionParameterDetails { Name = "AWS Queue URL",
                                                                  Type = "string", Required = true,
                                                                  Description = "The AWS Queue URL of the Simple Queue Service Queue." }
                                 };
                // Any other value throws ArgumentException; the string overload never passes
                // default(ConnectionType) here.
                default:
                    throw new ArgumentException("unrecognized connection type");
            }
        }
    }
}
