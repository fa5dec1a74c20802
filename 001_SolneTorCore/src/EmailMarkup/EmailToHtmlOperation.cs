using System.Net;
using System.Text;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.EmailMarkup
{
    /// <summary>
    /// Renders an <c>.eml</c> <see cref="FileInput"/> through the email parse
    /// engine (<see cref="EmlParseOperation"/>) and produces a small self-contained HTML document.
    /// </summary>
    /// <remarks>
    ///<para><b>Why <c>text/plain</c> is wrapped in <c>&lt;pre&gt;</c>.</b> A plain-text alternative has no markup to
    ///render, and the only safe way to display it inside an HTML document is to encode every embedded
    ///<c>&lt;</c> / <c>&amp;</c> and let the element preserve the whitespace. An HTML body is passed through
    ///unchanged.</para>
    /// </remarks>
    public static class EmailToHtmlOperation
    {
        public static EmailToHtmlResult Execute(FileInput input)
        {
            EmlParseResult parsed = EmlParseOperation.Execute(input);

            StringBuilder sb = new StringBuilder();

            sb.Append(mf.pj.js());
            sb.Append(mf.pj.jT());
            AppendHeaderRow(sb, mf.pj.jt(), parsed.From);
            AppendHeaderRow(sb, mf.pj.jU(), string.Join(mf.pj.cm(), parsed.To));
            if (parsed.Cc.Count > 0)
            {
                AppendHeaderRow(sb, mf.pj.ju(), string.Join(mf.pj.cm(), parsed.Cc));
            }
            AppendHeaderRow(sb, mf.pj.jV(), parsed.Subject);
            AppendHeaderRow(sb, mf.pj.jv(), parsed.Date == default ? string.Empty : parsed.Date.ToString(mf.pj.jW()));
            sb.Append(mf.pj.jw());

            if (!string.IsNullOrEmpty(parsed.BodyHtml))
            {
                sb.Append(parsed.BodyHtml);
            }
            else
            {
                sb.Append(mf.pj.jX());
                sb.Append(WebUtility.HtmlEncode(parsed.BodyText));
                sb.Append(mf.pj.jx());
            }

            sb.Append(mf.pj.jY());

            return new EmailToHtmlResult(sb.ToString());
        }

        /// <summary>Appends one header row as a label/value <c>&lt;tr&gt;</c> with HTML-escaped cells.</summary>
        private static void AppendHeaderRow(StringBuilder sb, string label, string value)
        {
            sb.Append(mf.pj.jy()); sb.Append(WebUtility.HtmlEncode(label)); sb.Append(mf.pj.jZ()); sb.Append(WebUtility.HtmlEncode(value)); sb.Append(mf.pj.jz());
        }
    }
}
