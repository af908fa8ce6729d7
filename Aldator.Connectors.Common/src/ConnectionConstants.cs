/*
 * Defines the ProviderCategory attribute, used to tag ConnectionType members with a category, plus
 * its Messaging subclass and the shared category names and descriptions. ConnectionTypeExtensions
 * finds enum members by checking for these attribute types. ProviderTypes decides which categories
 * GetConnectionCategories reports.
 */
using System;
using System.Collections.Generic;

namespace Aldator.Connectors.Common
{
    public class ProviderCategory : Attribute
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class Messaging : ProviderCategory
    {
        public Messaging()
        {
            Description = ConnectionConstants.MessagingProviderDescription;
            Name = ConnectionConstants.MessagingProviderName;
        }


        /// <summary>
        /// Keeps the Messaging name but uses the given description instead of the default one.
        /// </summary>
        public Messaging(string description)
        {
            Name = ConnectionConstants.MessagingProviderName;
            Description = description;
        }
    }

    public class ConnectionConstants
    {
        public static string MessagingProviderDescription =
            "A connection of this type allows modules to connect to a message hub that can be a data source of messages delivered to modules.";

        public static string MessagingProviderName = "Messaging";

        public static string PersistenceProviderDescription =
            "A persistence provider enables modules to retrieve and save properties.";

        public static string PersistenceProviderName = "Persistence";

        /// <summary>
        /// GetConnectionCategories returns one entry per item here, so with the single Messaging
        /// item it returns one category.
        /// </summary>
        public static List<ProviderCategory> ProviderTypes { get; } = new List<ProviderCategory>
        {
            new Messaging()
        };
    }
}
