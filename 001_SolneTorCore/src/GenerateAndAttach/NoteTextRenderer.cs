using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.GenerateAndAttach
{
    /// <summary>
    /// Substitutes <c>{{ token.path }}</c> references in a note template against the supplied
    /// data context. This is a pure in-memory text pass.
    /// </summary>
    /// <remarks>
    /// <para><b>Why it reuses the Templating path machinery rather than writing its own walker.</b> A note template is a
    /// string of literal text with <c>{{ dotted.path }}</c> tokens threaded through it. The dotted-path resolver
    /// (<see cref="PathExpression.Resolve"/>) is shared rather than duplicated, so a token in a note resolves the same way
    /// as the same token elsewhere. This type owns only the question of what each resolved value substitutes as text.
    /// </para>
    /// </remarks>
    public static class NoteTextRenderer
    {
        /// <summary>
        /// A <c>{{ path }}</c> token. The path is captured in the first group.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(mf.pj.jj(), RegexOptions.Compiled);

        /// <summary>
        /// Renders <paramref name="template"/>, replacing every <c>{{ token }}</c> with its resolved value from
        /// <paramref name="dataContext"/>. Text with no tokens is returned unchanged; a null or empty template is returned
        /// untouched.
        /// </summary>
        /// <param name="template">The note text carrying <c>{{ }}</c> tokens. May be null.</param>
        /// <param name="dataContext">The data context a note may reference.</param>
        public static string Render(string template, JsonElement dataContext)
        {
            if (string.IsNullOrEmpty(template))
            {
                // Null stays null and empty stays empty, with no regex pass.
                return template;
            }
            // Replacement text is not scanned again, so a resolved value that itself contains {{
            // }} is kept as literal text.
            return TokenPattern.Replace(template, match => ResolveToken(match.Groups[1].Value, dataContext));
        }
        /// <summary>
        /// Always yields a string, empty on any missing or malformed path; exceptions other than
        /// SolneTorException still propagate out of Render.
        /// </summary>
        private static string ResolveToken(string rawPath, JsonElement dataContext)
        {
            JsonElement? resolved;
            try
            {
                resolved = PathExpression.Resolve(dataContext, rawPath, onMissingBlank: true);
            }
            catch (SolneTorException)
            {
                // A malformed path in one template must not abort the whole generation: it renders as empty.
                return string.Empty;
            }
            if (!resolved.HasValue)
            {
                // Missing sub-path / segment on a present root: the tolerant default substitutes empty rather than
                // failing.
                return string.Empty;
            }
            JsonElement value = resolved.Value;
            switch (value.ValueKind)
            {
                // Handled here because the default branch would otherwise render the literal
                // "null".
                case JsonValueKind.Null:
                    return string.Empty;
                // GetString gives the unescaped content without quotes, whereas raw text for "a"
                // would render as "\"a\"".
                case JsonValueKind.String:
                    return value.GetString() ?? string.Empty;
                case JsonValueKind.Object:
                case JsonValueKind.Array:
                    // A container token renders as empty.
                    return string.Empty;
                // Raw text is kept as it appears in the data, so 1.50 renders "1.50" rather than
                // "1.5", and true renders "true".
                default:
                    // number / true / false: the value's canonical text.
                    return value.GetRawText();
            }
        }
    }
}
