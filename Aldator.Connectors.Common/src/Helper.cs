/*
 * String helpers that strip whitespace and build connector names and keys from a connector id and
 * type.
 */
using System;

namespace Aldator.Connectors.Common
{
    public static class Helper
    {
        public static string RemoveWhitespaces(this string str)
        {
            // For example, " a b\tc " becomes "abc"; a null str throws NullReferenceException.
            return string.Join("", str.Split((string[])null, StringSplitOptions.RemoveEmptyEntries));//null separator splits by whitespaces
        }

        public static string CreateConnectorIGName(string connectorId, string connectorType)
        {
            // For example, id "c1" and type "Kafka" give "__c1_KafkaConnector_IG".
            return $"__{connectorId}_{connectorType}Connector_IG";
        }

        public static string CreateConnectorAppName(string connectorId, string connectorType)
        {
            return $"__{connectorId}_{connectorType}Connector";
        }

        public static string CreateConnectorStateObjectKey(string connectorType)
        {
            return $"{connectorType}Connector";
        }
    }
}
