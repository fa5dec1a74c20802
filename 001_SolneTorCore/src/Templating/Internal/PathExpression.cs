using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal;

// Parses and resolves a path expression like items[0].price or
// order.customer.name against a JsonElement context. Each segment there is a
// name followed by zero or more [index] brackets; name parts
// are separated by dots, and every name must start with a letter or
// underscore.
internal static class PathExpression
{
    /// <summary>
    /// One path segment: a name, then zero or more [n] brackets; "a.b[0][2]" splits on dots into
    /// "a" and "b[0][2]", the latter giving name b with indices 0 and 2.
    /// </summary>
    private static readonly Regex SegmentPattern =
        new Regex(@"^([A-Za-z_][A-Za-z0-9_]*)((?:\[\d+\])*)$", RegexOptions.Compiled);
    private static readonly Regex IndexPattern =
        new Regex(@"\[(\d+)\]", RegexOptions.Compiled);

    public static IReadOnlyList<PathSegment> Parse(string rawPath)
    {
        // Whitespace-only paths fail here with the same code as an unresolved path, so callers
        // cannot tell a malformed tag from missing data by code alone.
        if (string.IsNullOrWhiteSpace(rawPath))
            throw new SolneTorException(
                ErrorCodes.TemplateFieldMissing, "Empty field path.");

        // A leading, trailing or doubled dot yields an empty part, which the segment pattern
        // rejects, so "a..b" and ".a" are errors.
        var parts = rawPath.Split('.');
        var segments = new List<PathSegment>(parts.Length);
        foreach (var part in parts)
        {
            var match = SegmentPattern.Match(part);
            if (!match.Success)
                throw new SolneTorException(
                    ErrorCodes.TemplateFieldMissing,
                    "Path '" + rawPath + "' contains an invalid segment '" + part + "'.");

            var indices = new List<int>();
            foreach (Match indexMatch in IndexPattern.Matches(match.Groups[2].Value))
                indices.Add(int.Parse(indexMatch.Groups[1].Value));

            segments.Add(new PathSegment(match.Groups[1].Value, indices));
        }
        return segments;
    }

    // Resolves the path against the context element; null when any hop is
    // missing and the on_missing policy is blank. Throws on a missing hop
    // when on_missing is error, or an array index out of range.
    public static JsonElement? Resolve(
        JsonElement context, string rawPath, bool onMissingBlank)
    {
        var segments = Parse(rawPath);
        var current = context;
        foreach (var segment in segments)
        {
            JsonElement next;
            // A name hop on a non-object (array, string, number) counts as missing, not as a type
            // error.
            if (current.ValueKind != JsonValueKind.Object
                || !current.TryGetProperty(segment.Name, out next))
            {
                return Missing(rawPath, onMissingBlank);
            }
            current = next;

            foreach (var index in segment.Indices)
            {
                if (current.ValueKind != JsonValueKind.Array
                    || index >= current.GetArrayLength())
                {
                    return Missing(rawPath, onMissingBlank);
                }
                current = current[index];
            }
        }
        return current;
    }

    private static JsonElement? Missing(string rawPath, bool onMissingBlank)
    {
        // Blank mode returns null, which ResolveEach treats as an empty list and ResolveIf as
        // falsy.
        if (onMissingBlank) return null;
        throw new SolneTorException(
            ErrorCodes.TemplateFieldMissing,
            "Path '" + rawPath + "' could not be resolved against the context for rendering.");
    }
}
