// Stand-in for the grid server, for tests and local runs: the server's own invocation grid
// "__aldator_svr_inv_IG" answering a server invoke over a model's cache, whose objects are a 4-byte
// app id, a 4-byte length and the instance's JSON. The parameter is JSON: a widget spec (it has a
// "stateField") is aggregated into widget data; any other spec is a query answered with the
// "propertyNames" values of the matching instances. Both filter by the spec's "where" clauses.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Aldator.Client.GridDeployment;

namespace GridServer
{
    internal static class ServerInvocationGrid
    {
        public static readonly uint Id = "__aldator_svr_inv_IG".ToInvocationGridId();

        public static byte[] Run(uint appId, byte[] param)
        {
            var spec = JsonNode.Parse(param).AsObject();
            var instances = GridStore.Objects(appId).Select(o => GridStore.Get(o.Key)).Where(d => d?.Length > 8)
                .Select(d => JsonNode.Parse(d.AsSpan(8)) as JsonObject).Where(i => i != null && Matches(i, spec["where"] as JsonArray)).ToList();

            JsonObject result;
            if (spec["stateField"] != null)
            {
                var field = (string)spec["stateField"];
                var groupBy = (string)spec["groupByField"];
                var values = instances.GroupBy(i => groupBy == null ? field : Text(Get(i, groupBy)))
                    .Select(g => new JsonObject { ["group"] = g.Key, ["value"] = Aggregate(Text(spec["aggregationOperator"]), g.Select(i => Number(Get(i, field))).ToList()) });
                var datum = new JsonObject { ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["values"] = new JsonArray(values.ToArray<JsonNode>()) };
                result = new JsonObject { ["name"] = spec["name"]?.DeepClone(), ["chartType"] = spec["chartType"]?.DeepClone(), ["data"] = new JsonArray(datum) };
            }
            else
            {
                var names = (spec["propertyNames"] as JsonArray ?? new JsonArray()).Select(n => (string)n).ToList();
                var limit = (int?)spec["rowLimit"] ?? 0;
                var items = instances.Take(limit > 0 ? limit : int.MaxValue).Select(i => new JsonObject
                {
                    ["id"] = Text(Get(i, "id")),
                    ["properties"] = new JsonArray(names.Select(n => (JsonNode)Text(Get(i, n))).ToArray())
                });
                result = new JsonObject { ["modelName"] = spec["modelName"]?.DeepClone(), ["propertyNames"] = new JsonArray(names.Select(n => (JsonNode)n).ToArray()), ["items"] = new JsonArray(items.ToArray<JsonNode>()) };
            }
            return Encoding.UTF8.GetBytes(result.ToJsonString());
        }

        // Predicates and their clauses are joined left to right by the boolean operator of the one before.
        private static bool Matches(JsonObject instance, JsonArray where)
        {
            return Join(where, p => Join(p["clause"] as JsonArray, c => Compare(Get(instance, (string)c["property"]), (string)c["comparisonOperator"], (string)c["value"])));
        }

        private static bool Join(JsonArray items, Func<JsonNode, bool> test)
        {
            bool? result = null;
            string op = null;
            foreach (var item in items ?? new JsonArray())
            {
                var value = test(item);
                result = result == null ? value : op is "Or" or "3" ? result.Value || value : result.Value && value;
                op = Text(item["booleanOperator"]);
            }
            return result ?? true;
        }

        private static bool Compare(JsonNode property, string op, string value)
        {
            var text = Text(property);
            var c = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? x.CompareTo(y) : string.CompareOrdinal(text, value);
            return op switch
            {
                "==" or "=" => c == 0,
                "!=" or "<>" => c != 0,
                "<" => c < 0,
                "<=" => c <= 0,
                ">" => c > 0,
                ">=" => c >= 0,
                _ => throw new NotSupportedException($"Comparison operator {op} is not supported by the grid stand-in.")
            };
        }

        private static decimal Aggregate(string function, List<decimal> values) => function switch
        {
            "min" or "1" => values.Min(),
            "max" or "2" => values.Max(),
            "average" or "3" => values.Average(),
            "count" or "4" => values.Count,
            _ => values.Sum()
        };

        private static JsonNode Get(JsonObject instance, string name)
            => instance.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        private static string Text(JsonNode node)
            => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

        private static decimal Number(JsonNode node)
            => decimal.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
}
