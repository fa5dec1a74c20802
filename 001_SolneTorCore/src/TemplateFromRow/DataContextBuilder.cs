/*
 * Turns a Dataverse row and its related rows into one read-only JSON element for template binding.
 * Build puts the root row under the caller's alias, and ToNode builds one object per row,
 * recursing into related rows. In each object, attribute keys hold display strings, the reserved
 * "_raw" object holds the unformatted values, and relationship keys hold arrays of child row
 * objects. ToScalarNode maps raw values to JSON scalars, strings or arrays.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolneTor.Core.TemplateFromRow
{
    public static class DataContextBuilder
    {
        // Reserved key holding the raw, unformatted values of a row, keyed by logical name.
        internal const string RawKey = "_raw";

        public static JsonElement Build(string rootAlias, DataverseRow root)
        {
            if (string.IsNullOrWhiteSpace(rootAlias))
            {
                throw new ArgumentException("rootAlias is always the triggering table.", nameof(rootAlias));
            }
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }

            var document = new JsonObject { [rootAlias] = ToNode(root) };
            // The mutable node tree is serialized and parsed again because Build returns a
            // JsonElement, not a JsonObject.
            using var parsed = JsonDocument.Parse(document.ToJsonString());
            // Clone copies the element out of the parsed document, which the using declaration
            // disposes when Build returns.
            return parsed.RootElement.Clone();
        }

        internal static JsonObject? ToNode(DataverseRow row)
        {
            var fields = new JsonObject();
            var raw = new JsonObject();
            // Ordinal ordering fixes the output key order regardless of how the dictionary
            // enumerates.
            foreach (var attribute in row.Attributes.OrderBy(kvp => kvp.Key, StringComparer.Ordinal))
            {
                // For example, an attribute with Formatted "Yes" and Raw true becomes "Yes" here
                // and true under "_raw".
                var value = attribute.Value;
                // The formatted display string is the value at the logical name; attributes without
                // one fall back to the raw value.
                fields[attribute.Key] = value.Formatted != null
                    ? JsonValue.Create(value.Formatted)
                    : ToScalarNode(value.Raw);
                raw[attribute.Key] = ToScalarNode(value.Raw);
            }

            fields[RawKey] = raw;

            // Each child row gets the full ToNode treatment, including its own "_raw" object and
            // related arrays.
            foreach (var related in row.Related.OrderBy(kvp => kvp.Key, StringComparer.Ordinal))
            {
                var rows = new JsonArray();
                foreach (var child in related.Value)
                {
                    rows.Add(ToNode(child));
                }
                fields[related.Key] = rows;
            }

            return fields;
        }

        private static JsonNode? ToScalarNode(object? value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case byte b: return JsonValue.Create(b);
                case short s: return JsonValue.Create(s);
                case int i: return JsonValue.Create(i);
                case long l: return JsonValue.Create(l);
                case float f: return JsonValue.Create(f);
                case double d: return JsonValue.Create(d);
                case decimal d: return JsonValue.Create(d);
                // Dates become round-trip "o" strings because JSON has no date type.
                case DateTime dt: return JsonValue.Create(dt.ToString("o"));
                case DateTimeOffset dto: return JsonValue.Create(dto.ToString("o"));
                case Guid g: return JsonValue.Create(g.ToString());
                // Elements are converted one by one, so a nested sequence becomes a nested JSON
                // array.
                case System.Collections.Generic.IEnumerable<object?> array:
                    var node = new JsonArray();
                    foreach (var item in array)
                    {
                        node.Add(ToScalarNode(item));
                    }

                    return node;
                default: return JsonValue.Create(value.ToString());
            }
        }
    }
}
