/*
 * Maps the trimmed text between the braces to a ScannedToken kind. It checks a fixed order:
 * openers and closers for each, if and unless, then aggregates, then images, and finally plain
 * fields with an optional format. Because of that order, text accepted by an earlier rule is never
 * read as a field, and anything left over becomes a field if the part before its first colon is
 * not blank. An opener without a path, an image without a path and a blank field all throw
 * invalid_value.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Templating.TokenValidation
{
    /// <summary>
    /// Classifies the fully-assembled text inside a {{ }} wrapper into a structured token kind.
    /// </summary>
    public static class TemplateTokenClassifier
    {
        public static ScannedToken Classify(string raw, string inner)
        {
            // Text such as "#eachx" fails the keyword test, falls through every other rule and
            // ends up as a field with the path "#eachx".
            if (inner.StartsWith("#each", StringComparison.Ordinal) && StartsWithKeyword(inner, "#each"))
            {
                string path = RequirePathArg(inner, "#each");
                return new ScannedToken(raw, ScannedTokenKind.EachOpen, path, null, null);
            }

            // Closers must match exactly, so "/ each" is classified as a field rather than a
            // closer.
            if (inner == "/each")
                return new ScannedToken(raw, ScannedTokenKind.EachClose, null, null, null);

            if (StartsWithKeyword(inner, "#if"))
            {
                string path = RequirePathArg(inner, "#if");
                return new ScannedToken(raw, ScannedTokenKind.IfOpen, path, null, null);
            }

            if (inner == "/if")
                return new ScannedToken(raw, ScannedTokenKind.IfClose, null, null, null);

            if (StartsWithKeyword(inner, "#unless"))
            {
                string path = RequirePathArg(inner, "#unless");
                return new ScannedToken(raw, ScannedTokenKind.UnlessOpen, path, null, null);
            }

            if (inner == "/unless")
                return new ScannedToken(raw, ScannedTokenKind.UnlessClose, null, null, null);

            // This is checked before the image and field rules, so any text the aggregate parser
            // accepts becomes Aggregate and carries only the path it reports.
            if (AggregateHelper.TryParse(inner, out _, out string aggPath, out _))
                return new ScannedToken(raw, ScannedTokenKind.Aggregate, aggPath, null, null);

            // The trailing space is required, so a bare "image" is a field named image.
            if (inner.StartsWith("image ", StringComparison.Ordinal))
                return ClassifyImage(raw, inner);

            // Only the first colon splits, so "a:b:c" yields path "a" and format "b:c"; an empty
            // format after the colon is kept as "".
            int colon = inner.IndexOf(':');
            string fieldPath = colon < 0 ? inner : inner.Substring(0, colon);
            string? format = colon < 0 ? null : inner.Substring(colon + 1);
            if (string.IsNullOrWhiteSpace(fieldPath))
                throw new SolneTorException("invalid_value", "Unrecognised template token {{" + inner + "}}");

            // Only the path is trimmed, so any spaces inside the format text are kept.
            return new ScannedToken(raw, ScannedTokenKind.Field, fieldPath.Trim(), format, null);
        }

        private static bool StartsWithKeyword(string inner, string keyword)
        {
            // The keyword must stand alone or be followed by a single space, so a keyword followed
            // by a tab does not count as an opener.
            return inner == keyword || inner.StartsWith(keyword + " ", StringComparison.Ordinal);
        }

        private static string RequirePathArg(string inner, string keyword)
        {
            // For "#if active" the remaining text is "active". A bare "#if" leaves nothing and
            // throws.
            string rest = inner.Length > keyword.Length ? inner.Substring(keyword.Length).Trim() : string.Empty;
            if (rest.Length == 0)
                throw new SolneTorException("invalid_value",
                    "Unrecognised template token {{" + inner + "}}: " + keyword + " requires a path");
            return rest;
        }

        /// <summary>
        /// Matches name="value" pairs whose values may hold backslash escapes. The escapes are kept
        /// as written, not unescaped.
        /// </summary>
        private static readonly Regex ImageAttrPattern = new Regex(
            @"(\w+)=""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled);

        private static ScannedToken ClassifyImage(string raw, string inner)
        {
            string rest = inner.Substring("image ".Length);
            // The path runs up to the first space. For example, 'image logo width="40"' gives the
            // path "logo" and the attribute width = 40.
            int sp = rest.IndexOf(' ');
            string pathPart = (sp < 0 ? rest : rest.Substring(0, sp)).Trim();
            if (pathPart.Length == 0)
                throw new SolneTorException("invalid_value", "Unrecognised template token {{" + inner + "}}");

            string attrPart = sp < 0 ? string.Empty : rest.Substring(sp + 1);
            var attrs = new Dictionary<string, string>();
            // If an attribute name repeats, the later value replaces the earlier one.
            foreach (Match m in ImageAttrPattern.Matches(attrPart)) attrs[m.Groups[1].Value] = m.Groups[2].Value;

            // The image path goes in the fifth constructor argument, and the path argument is left
            // null.
            return new ScannedToken(raw, ScannedTokenKind.Image, null, null, pathPart);
        }
    }
}
