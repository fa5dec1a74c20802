using System;
using System.Collections.Generic;
using System.Linq;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Templating.TokenValidation
{
    /// <summary>
    /// Post-scan intelligence layer. Consumes the <see cref="ScannedToken"/>
    /// list produced by <see cref="TemplateTokenScanner"/> and aggregates it into a
    /// <see cref="TokenValidationReport"/> (per-token field checks, unknown-field
    /// detection, and Levenshtein suggestions) with no document I/O.
    /// </summary>
    public static class TokenValidator
    {
        /// <summary>
        /// A scanned token paired with its fully qualified (scope + path) and
        /// whether it occurred inside a loop.
        /// </summary>
        private readonly struct ScopedToken
        {
            public ScopedToken(ScannedToken token, string scopedPath, bool insideLoop)
            {
                Token = token;
                ScopedPath = scopedPath;
                InsideLoop = insideLoop;
            }

            public ScannedToken Token { get; }
            public string ScopedPath { get; }
            public bool InsideLoop { get; }
        }

        /// <summary>
        /// Produces a deterministic validation report from the scanner's token stream.
        /// </summary>
        /// <param name="tokens">Tokens from <see cref="TemplateTokenScanner"/>.</param>
        /// <param name="knownFields">
        /// Known vocabulary as dotted paths. Null/empty yields an all-unknown
        /// report, still sorted and reproducible.
        /// </param>
        public static TokenValidationReport Validate(IReadOnlyList<ScannedToken> tokens, IEnumerable<string> knownFields)
        {
            if (tokens == null)
            {
                throw new ArgumentNullException(nameof(tokens));
            }

            var known = new List<string>();
            var knownSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null vocabulary is read as empty, so every token is reported unknown rather than
            // throwing.
            foreach (var field in knownFields ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(field))
                {
                    continue;
                }

                var normalized = Normalize(field);
                // Duplicates are dropped case-insensitively and the first spelling wins, which
                // keeps the suggestion order stable for ties.
                if (normalized.Length > 0 && knownSet.Add(normalized))
                {
                    known.Add(normalized);
                }
            }

            // Image names are de-duplicated and sorted case-insensitively so the report does not
            // depend on template order.
            var images = tokens
                .Where(t => t.Kind == ScannedTokenKind.Image && !string.IsNullOrEmpty(t.ImageName))
                .Select(t => t.ImageName!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Every proper dotted prefix of a known path becomes a container, e.g.
            // "order.items.price" adds "order.items" and "order".
            var containerSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var knownPath in knownSet)
            {
                var idx = knownPath.LastIndexOf('.');
                while (idx > 0)
                {
                    var prefix = knownPath.Substring(0, idx);
                    // A prefix already present means all shorter prefixes were added too, so the
                    // walk stops early.
                    if (!containerSet.Add(prefix))
                    {
                        break;
                    }
                    idx = prefix.LastIndexOf('.');
                }
            }

            var checks = ResolveScopes(tokens)
                .GroupBy(
                    t => t.ScopedPath,
                    StringComparer.OrdinalIgnoreCase)
                .Select(
                    group =>
                    {
                        var normalized = group.Key;
                        // A path opened by an each block may name a container rather than a leaf
                        // field, so containers count as known only in that case.
                        var insideEachBlock = group.Any(t => t.Token.Kind == ScannedTokenKind.EachOpen);
                        // Only the first occurrence decides loop context; later uses of the same
                        // path inside or outside a loop do not change it.
                        var inLoopBody = group.First().InsideLoop;
                        // Built-in names are matched only outside loops, so inside a loop they
                        // must appear in the vocabulary or as a container.
                        var isKnown = knownSet.Contains(normalized)
                            || IsBuiltIn(normalized, inLoopBody)
                            || (insideEachBlock && containerSet.Contains(normalized));

                        // Suggestions are computed only for unknown paths, against the
                        // de-duplicated vocabulary in its input order.
                        string? suggestion = isKnown ? null : FindSuggestion(normalized, known);
                        // Raw spellings stay case-sensitive so every distinct way the template
                        // wrote the field is kept.
                        var rawTokens = group
                            .Select(t => t.Token.RawToken)
                            .Distinct(StringComparer.Ordinal)
                            .ToList();

                        return new TokenFieldCheck(normalized, isKnown, suggestion, group.Count(), rawTokens);
                    })
                .OrderBy(c => c.NormalizedPath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var unknownCount = checks.Count(c => !c.IsKnown);
            // Totals count every scanned token, including images and close markers, while checks
            // count distinct scoped paths.
            return new TokenValidationReport(tokens.Count, checks.Count, unknownCount, checks, images);
        }

        /// <summary>
        /// Returns the closest known field within a conservative threshold of the
        /// unknown path, or null when nothing is plausibly a typo. Ties keep the
        /// first candidate in the known list.
        /// </summary>
        private static string? FindSuggestion(string normalizedPath, IReadOnlyList<string> known)
        {
            if (known.Count == 0 || normalizedPath.Length == 0)
            {
                return null;
            }

            string? best = null;
            var bestDistance = int.MaxValue;
            foreach (var candidate in known)
            {
                var distance = LevenshteinDistance.Compute(normalizedPath, candidate);
                // Strictly less-than keeps the earliest candidate on equal distance.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            if (best == null)
            {
                return null;
            }

            // Conservative: at most 2 edits or 40% of the length, whichever is larger,
            // and never a suggestion that replaces the whole path.
            var limit = Math.Max(2, (int)(normalizedPath.Length * 0.4));
            // A distance equal to the path length means nothing was shared, e.g. "ab" versus "xy".
            if (bestDistance > limit || bestDistance >= normalizedPath.Length)
            {
                return null;
            }

            return best;
        }

        /// <summary>
        /// Annotates every token with its fully qualified (scope-resolved) path by
        /// tracking the loop stack while walking the stream. This relies on the
        /// scanner emitting the wrapping <c>Each*</c> marker before its inner
        /// tokens, which holds for well-formed templates.
        /// </summary>
        private static List<ScopedToken> ResolveScopes(IReadOnlyList<ScannedToken> tokens)
        {
            var result = new List<ScopedToken>();
            var scope = new Stack<string>();

            // Only the innermost scope is prepended; it already holds its own parents, so nesting
            // builds full paths.
            string Qualify(string path)
            {
                var normalized = Normalize(path);
                // An each with no usable path pushes an empty scope, which adds nothing.
                if (normalized.Length == 0 || scope.Count == 0 || scope.Peek().Length == 0)
                {
                    return normalized;
                }
                // Example: inside "order.items", "price" becomes "order.items.price".
                return scope.Peek() + "." + normalized;
            }

            foreach (var token in tokens)
            {
                switch (token.Kind)
                {
                    case ScannedTokenKind.EachOpen:
                    {
                        // An each with no path still pushes an empty scope so its close pops the
                        // matching entry.
                        var scoped = string.IsNullOrEmpty(token.Path) ? string.Empty : Qualify(token.Path!);
                        if (scoped.Length > 0)
                        {
                            // The loop path itself is checked, marked in-loop only when nested
                            // inside another loop.
                            result.Add(new ScopedToken(token, scoped, scope.Count > 0));
                        }
                        scope.Push(scoped);
                        break;
                    }

                    case ScannedTokenKind.EachClose:
                        // A close without an open is ignored rather than failing, so unbalanced
                        // templates still validate.
                        if (scope.Count > 0)
                        {
                            scope.Pop();
                        }
                        break;

                    case ScannedTokenKind.Image:
                    case ScannedTokenKind.IfClose:
                    case ScannedTokenKind.UnlessClose:
                        // No path contribution of their own.
                        break;

                    default:
                    {
                        if (!string.IsNullOrEmpty(token.Path))
                        {
                            var scoped = Qualify(token.Path!);
                            if (scoped.Length > 0)
                            {
                                result.Add(new ScopedToken(token, scoped, scope.Count > 0));
                            }
                        }
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runtime/loop-provided field names that are valid without corpus entries.
        /// Not applied inside loops.
        /// </summary>
        private static bool IsBuiltIn(string normalizedPath, bool insideLoop)
        {
            if (insideLoop)
            {
                return false;
            }

            if (string.Equals(normalizedPath, TemplateData.TotalKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedPath, TemplateData.PositionKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedPath, TemplateData.CurrentPageKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedPath, TemplateData.PageCountKey, StringComparison.OrdinalIgnoreCase)
                || normalizedPath.StartsWith(TemplateData.AggregatePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Canonicalizes a dotted path: trims each segment, strips bracket indexes
        /// (e.g. <c>certificate[0].holder.name</c> → <c>certificate.holder.name</c>)
        /// and drops segments that end up empty.
        /// </summary>
        internal static string Normalize(string path)
        {
            var segments = path.Split('.');
            var normalized = new List<string>(segments.Length);
            foreach (var segment in segments)
            {
                var clean = segment.Trim();
                // Everything from the first bracket on is dropped, so "a[0]x" becomes "a".
                var bracket = clean.IndexOf('[');
                if (bracket >= 0)
                {
                    clean = clean.Substring(0, bracket);
                }
                // A lone comma segment is dropped along with empty ones.
                if (clean.Length == 0 || string.Equals(clean, "," , StringComparison.Ordinal))
                {
                    continue;
                }
                normalized.Add(clean);
            }
            // The result can be empty, which callers treat as no path.
            return string.Join(".", normalized);
        }
    }
}
