/*
 * Describes a provider category and the connection types it offers for a UI;
 * ConnectionTypeExtensions.GetConnectionCategories builds these lists.
 */
using System.Collections.Generic;

namespace Aldator.Connectors.Common
{
    public class ConnectionCategory
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public List<ConnectionTypeDescription> AvailableConnectionTypes { get; set; }
    }

    public class ConnectionTypeDescription
    {
        public string Name { get; set; }

        /// <summary>
        /// The connection type's enum value cast to int.
        /// </summary>
        public int Value { get; set; }
    }
}
