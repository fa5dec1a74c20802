using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Xlsx.Internal
{
    /// <summary>
    /// Renders `{{path}}` / `{{path:format}}` tokens inside a plain `.xlsx` cell, reusing the
    /// same path grammar, formatter grammar and missing-value policy as DOCX rendering
    /// (<see cref="OnMissingPolicy" />).
    ///
    /// <para>
    /// A cell that holds the token as its only content becomes a <b>native</b> value - a JSON
    /// number/bool/null is written as a typed value (Excel localizes and right-aligns numbers itself),
    /// while a string is written as text. Objects and arrays fall back to the string form.
    /// </para>
    ///
    /// <para>
    /// Any cell whose raw text contains surrounding static text (`Rep: {{seller.Username}}`)
    /// or a `:format` suffix goes through <see cref="ValueFormatter.Render" />'s string path for
    /// each token, preserving the surrounding text verbatim.
    /// </para>
    ///
    /// <para>
    /// Formula cells are never rendered as plain text (callers filter on
    /// <see cref="IXLCell.HasFormula" />); this class assumes its input is a non-formula cell.
    /// </para>
    /// </summary>
    internal static class XlsxCellRenderer
    {
        /// <summary>
        /// The lazy `.+?` ends each token at the first `}}`, so `{{a}} and {{b}}` gives two tokens
        /// rather than one spanning the middle text. `.` does not match a newline, so a token
        /// broken across a line break inside a cell is left as literal text.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(@"\{\{(.+?)\}\}", RegexOptions.Compiled);

        /// <summary>
        /// Cheap precheck so cells without any token are skipped - the overwhelming majority of a
        /// real template's cells carry no token at all.
        /// </summary>
        public static bool MightContainToken(string text) =>
            !string.IsNullOrEmpty(text) && text.Contains("{{");

        /// <summary>
        /// Renders <paramref name="rawText" /> into <paramref name="cell" />, deciding between a
        /// native cell value (the whole cell is one bare token) and text (anything else).
        /// </summary>
        public static void RenderInto(IXLCell cell, string rawText, JsonElement scope, TemplateContext context)
        {
            if (!MightContainToken(rawText))
            {
                return;
            }

            // The check runs before resolving, so a cell with a `:format` suffix or surrounding
            // text always comes out as text, even when the value is a number.
            if (TryGetSoleUnformattedToken(rawText, out string path))
            {
                JsonElement? resolved = PathExpression.Resolve(scope, path, context.OnMissingBlank);
                if (TrySetNativeValue(cell, resolved))
                {
                    return;
                }

                // Only objects and arrays reach this point. They are written in their unformatted
                // string form.
                cell.Value = ValueFormatter.Render(resolved, null, context.Culture);
                return;
            }

            cell.Value = Render(rawText, scope, context);
        }

        /// <summary>
        /// Expands every token in <paramref name="template" /> to its string form, for mixed
        /// cells (text around or between tokens). A `:format` suffix on any token in the cell
        /// still applies, exactly like DOCX's string-cast path.
        /// </summary>
        public static string Render(string template, JsonElement scope, TemplateContext context) =>
            TokenPattern.Replace(template, match =>
            {
                string inner = match.Groups[1].Value.Trim();
                // Only the first colon splits path from format, so the format may contain colons
                // itself: `{{t:HH:mm}}` gives path `t` and format `HH:mm`.
                int colon = inner.IndexOf(':');
                string path = colon < 0 ? inner : inner.Substring(0, colon);
                string format = colon < 0 ? null : inner.Substring(colon + 1);

                // `{{ }}` and `{{:N2}}` both leave an empty path. This throws a syntax error
                // instead of rendering a blank.
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new SolneTorException(
                        ErrorCodes.TemplateSyntaxError,
                        SolneTorMessages.TemplateEmptyPlaceholder + inner + SolneTorMessages.TemplatePlaceholderSuffix);
                }

                JsonElement? resolved = PathExpression.Resolve(scope, path.Trim(), context.OnMissingBlank);
                return ValueFormatter.Render(resolved, format, context.Culture);
            });

        /// <summary>
        /// Reports whether <paramref name="rawText" /> is *exactly* one `{{path}}` token - no
        /// leading/trailing text, no `:format` suffix, no second token - with a non-empty path.
        /// That shape is the only one populated as a native cell value; anything else goes
        /// through the string path.
        /// </summary>
        private static bool TryGetSoleUnformattedToken(string rawText, out string path)
        {
            path = string.Empty;
            Match match = TokenPattern.Match(rawText);
            // Rejects leading or trailing text and a second token. `{{a}}{{b}}` matches only
            // `{{a}}`, whose length of 5 is less than the 10 characters in the cell.
            if (!match.Success || match.Index != 0 || match.Length != rawText.Length)
            {
                return false;
            }

            string inner = match.Groups[1].Value.Trim();
            // Any colon counts as a format, even an empty one as in `{{x:}}`, so the cell takes
            // the string path.
            if (inner.Contains(':') || inner.Length == 0)
            {
                return false;
            }

            path = inner;
            return true;
        }

        /// <summary>
        /// Writes one typed value into a native cell. Arrays and objects are not representable in
        /// a single cell; returning <c>false</c> for those two kinds lets the caller fall back to
        /// the string path.
        /// </summary>
        private static bool TrySetNativeValue(IXLCell cell, JsonElement? value)
        {
            // A null result is written as an empty cell and still counts as handled, so the caller
            // does not fall back to text.
            if (value == null)
            {
                cell.Value = string.Empty;
                return true;
            }

            JsonElement element = value.Value;
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    // Decimal keeps values such as 0.1 exact in the cell. A JSON number outside
                    // decimal's range makes GetDecimal throw a FormatException.
                    cell.Value = element.GetDecimal();
                    return true;

                case JsonValueKind.True:
                case JsonValueKind.False:
                    cell.Value = element.GetBoolean();
                    return true;

                case JsonValueKind.String:
                    cell.Value = element.GetString() ?? string.Empty;
                    return true;

                case JsonValueKind.Null:
                    cell.Value = string.Empty;
                    return true;

                default:
                    // Object/Array: no faithful single-cell representation - let the caller's
                    // string path handle it (rare; a `.Xlsx` binding is almost always scalar fields).
                    return false;
            }
        }
    }
}
