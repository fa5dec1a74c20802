using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal
{
    /// <summary>
    /// Parsing and evaluation for <c>{{sum:path}}</c> family inline tokens.
    /// </summary>
    internal static class AggregateHelper
    {
        /// <summary>
        /// Average has two accepted spellings, so both prefixes map to the same kind.
        /// </summary>
        private static readonly Dictionary<string, AggregateKind> Prefixes =
            new Dictionary<string, AggregateKind>(StringComparer.OrdinalIgnoreCase)
            {
                [TemplateData.AggregateSumPrefix] = AggregateKind.Sum,
                [TemplateData.AggregateCountPrefix] = AggregateKind.Count,
                [TemplateData.AggregateAveragePrefix] = AggregateKind.Average,
                [TemplateData.AggregateAvgPrefix] = AggregateKind.Average,
                [TemplateData.AggregateMinPrefix] = AggregateKind.Min,
                [TemplateData.AggregateMaxPrefix] = AggregateKind.Max,
            };

        /// <summary>
        /// Recognizes an aggregate inline expression of the form
        /// <c>sum:path[:format]</c> / <c>count:path[:format]</c> / <c>avg|average:
        /// path[:format]</c> / <c>min|max:path[:format]</c>. Returns false for any
        /// other expression so the caller falls through to the plain placeholder path.
        /// </summary>
        /// <exception cref="SolneTorException">A recognized prefix has an empty path.</exception>
        public static bool TryParse(string inner, out AggregateKind kind, out string path, out string? format)
        {
            kind = AggregateKind.Sum;
            path = string.Empty;
            format = null;

            var colon = inner.IndexOf(':');
            // A colon at index 0 means no prefix, so the text is treated as a plain placeholder.
            if (colon <= 0)
            {
                return false;
            }

            var prefix = inner.Substring(0, colon).Trim();
            if (!Prefixes.TryGetValue(prefix, out kind))
            {
                return false;
            }

            var rest = inner.Substring(colon + 1).Trim();
            if (rest.Length == 0)
            {
                // Once a known prefix is seen, a missing path is an error rather than a
                // fall-through.
                throw new SolneTorException(ErrorCodes.TemplateSyntaxError, "Aggregate '" + inner + "' has no path.");
            }

            // Only the first colon after the path splits off the format; the format itself may
            // contain further colons.
            var formatSeparator = rest.IndexOf(':');
            if (formatSeparator < 0)
            {
                path = rest;
            }
            else
            {
                path = rest.Substring(0, formatSeparator);
                format = rest.Substring(formatSeparator + 1);
            }

            return true;
        }

        /// <summary>
        /// Computes a kind over an array. The last path segment names the numeric
        /// field inside each array element; its parent must resolve to an array
        /// (empty arrays yield 0).
        /// </summary>
        public static double Evaluate(AggregateKind kind, string path, JsonElement scope, CultureInfo culture, bool onMissingBlank)
        {
            // Count takes the whole path as the array; other kinds need an element field split
            // off.
            var (arrayPath, fieldPath) = SplitPath(kind, path);
            var arrayToken = PathExpression.Resolve(scope, arrayPath, onMissingBlank);
            if (arrayToken == null || arrayToken.Value.ValueKind != JsonValueKind.Array)
            {
                // A missing array aggregates to its identity: empty produces zero.
                // A present non-array value, however, is caller error worth naming.
                if (arrayToken != null && arrayToken.Value.ValueKind != JsonValueKind.Array)
                {
                    throw new SolneTorException(
                        ErrorCodes.TemplateEachTargetNotArray,
                        $"Aggregate '{Name(kind)}' expected an array at '{path}', but '{arrayPath}' is {arrayToken.Value.ValueKind}.");
                }
                return 0;
            }

            var items = arrayToken.Value.EnumerateArray().ToList();
            if (kind == AggregateKind.Count)
            {
                return items.Count;
            }

            // Average, Min and Max throw on an empty sequence, so an empty array returns 0 first.
            if (items.Count == 0)
            {
                return 0;
            }

            // Any element that cannot be coerced aborts the whole aggregate with a typed error.
            var values = items.Select(item => Coerce(item, fieldPath, kind, path, culture, onMissingBlank)).ToList();
            switch (kind)
            {
                case AggregateKind.Sum: return values.Sum();
                case AggregateKind.Average: return values.Average();
                case AggregateKind.Min: return values.Min();
                case AggregateKind.Max: return values.Max();
                default:
                    throw new SolneTorException(ErrorCodes.TemplateSyntaxError, "Unsupported aggregate kind.");
            }
        }

        private static (string ArrayPath, string FieldPath) SplitPath(AggregateKind kind, string path)
        {
            if (kind == AggregateKind.Count)
            {
                return (path, string.Empty);
            }

            var lastDot = path.LastIndexOf('.');
            // The split needs text on both sides of the last dot; "price" or "items." are
            // rejected.
            if (lastDot <= 0 || lastDot == path.Length - 1)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateSyntaxError,
                    $"Aggregate '{Name(kind)}' got '{path}', but expects a numeric field on each element (e.g. '{Name(kind)}:items.price').");
            }

            // Example: "order.items.price" splits into array "order.items" and field "price".
            return (path.Substring(0, lastDot), path.Substring(lastDot + 1));
        }

        /// <summary>
        /// Reads an element's field as a double, accepting numbers and culture-
        /// formatted numeric strings (for example "$50.00" or "1.25 kg"). Missing,
        /// null and blank values are treated as 0; any other type is a typed error.
        /// </summary>
        private static double Coerce(
            JsonElement item,
            string fieldPath,
            AggregateKind kind,
            string wholePath,
            CultureInfo culture,
            bool onMissingBlank)
        {
            var field = PathExpression.Resolve(item, fieldPath, onMissingBlank);
            // A missing field contributes 0, which also lowers an average.
            if (field == null)
            {
                return 0;
            }

            switch (field.Value.ValueKind)
            {
                case JsonValueKind.Number:
                    return field.Value.GetDouble();
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return 0;
                case JsonValueKind.String:
                    var text = field.Value.GetString();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return 0;
                    }

                    if (TryParseFormatted(text, culture, out var number))
                    {
                        return number;
                    }

                    // An unparseable string drops to the shared type error below, as do booleans,
                    // objects and arrays.
                    break;
            }

            throw new SolneTorException(
                ErrorCodes.TemplateInvalidFormat,
                $"Aggregate '{Name(kind)}' could not coerce a value in '{wholePath}' to a number: {Describe(field.Value)}.");
        }

        /// <summary>
        /// Parses a culture-formatted numeric string, scanning out currency symbols
        /// and unit suffixes (e.g. "$50.00" or "1.25 kg") by pulling out just the
        /// numeric characters when a plain .NET parse fails.
        /// </summary>
        private static bool TryParseFormatted(string text, CultureInfo culture, out double value)
        {
            // The caller's culture is tried before the invariant culture, so "1,5" reads as 1.5
            // under a comma-decimal culture.
            if (double.TryParse(text, NumberStyles.Any, culture, out value)
                || double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            // Pull out just the numeric characters so "$50.00" and "1.25 kg" parse.
            var filtered = new string(text.Where(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-' || c == '+' || c == '(' || c == ')').ToArray());
            // Without any digit, text like "N/A" is rejected rather than read as 0.
            if (filtered.Length == 0 || !filtered.Any(char.IsDigit))
            {
                value = 0;
                return false;
            }

            return double.TryParse(filtered, NumberStyles.Any, culture, out value)
                   || double.TryParse(filtered, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        private static string Describe(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? string.Empty;
            }

            return value.ToString();
        }

        private static string Name(AggregateKind kind) =>
            kind switch
            {
                AggregateKind.Sum => TemplateData.AggregateSumPrefix,
                AggregateKind.Count => TemplateData.AggregateCountPrefix,
                AggregateKind.Average => TemplateData.AggregateAveragePrefix,
                AggregateKind.Min => TemplateData.AggregateMinPrefix,
                AggregateKind.Max => TemplateData.AggregateMaxPrefix,
                _ => "aggregate",
            };
    }
}
