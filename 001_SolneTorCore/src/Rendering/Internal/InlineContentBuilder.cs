using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Rendering.Internal
{
    /// <summary>
    /// Walks a paragraph's runs (possibly nested in hyperlinks), produces an interleaved
    /// stream of <see cref="InlineItem"/> for <see cref="LineBreaker"/>. Text is tokenized
    /// on whitespace so tabs can be expanded to the next 0.5" stop at wrap time.
    /// </summary>
    internal static class InlineContentBuilder
    {
        /// <summary>
        /// Walks the paragraph's inline content and produces one inline-item list per page-break-separated segment.
        /// Non-page inline elements (text, tabs, line breaks, hyperlinks, drawings) stay in the current
        /// segment. A <c>&lt;w:br w:type="page"/&gt;</c> closes the current segment.
        /// </summary>
        public static List<List<InlineItem>> BuildSegments(Paragraph paragraph, RunStyle paragraphDefaultRun, StyleContext styleContext, RenderWarnings warnings)
        {
            var segments = new List<List<InlineItem>>();
            var currentSegment = new List<InlineItem>();
            foreach (var child in paragraph.ChildElements)
            {
                switch (child)
                {
                    case Run run:
                        AppendRun(run, paragraphDefaultRun, styleContext, currentSegment, segments, warnings);
                        break;
                    case Hyperlink hyperlink:
                        // Only runs directly under the hyperlink are visited; other hyperlink
                        // children are skipped, as are any paragraph children that are neither
                        // runs nor hyperlinks.
                        foreach (var run in hyperlink.Elements<Run>())
                        {
                            AppendRun(run, paragraphDefaultRun, styleContext, currentSegment, segments, warnings);
                        }
                        break;
                }
            }
            // The trailing segment is always added, so a paragraph with no content yields one
            // empty segment, and a page break as the last element yields an empty final segment.
            segments.Add(currentSegment);
            return segments;
        }

        private static void AppendRun(
            Run run,
            RunStyle paragraphDefaultRun,
            StyleContext styleContext,
            List<InlineItem> current,
            List<List<InlineItem>> segments,
            RenderWarnings warnings)
        {
            var style = styleContext.ResolveRun(run.RunProperties, paragraphDefaultRun);
            if (FontFamilyMapper.IsUnmappedFamily(style.RequestedFamily))
            {
                // AddOnce keeps a font used by many runs from repeating the warning.
                warnings.AddOnce("Font \"" + style.RequestedFamily + "\" not mapped; using DejaVu Sans.");
            }

            foreach (var child in run.ChildElements)
            {
                switch (child)
                {
                    case Text text:
                        // A null text value becomes empty, which Tokenize turns into no tokens at
                        // all.
                        foreach (var token in Tokenize(text.Text ?? string.Empty))
                        {
                            current.Add(new TextItem(style, token.text, token.whitespace));
                        }
                        break;
                    case TabChar:
                        current.Add(new TabItem(style));
                        break;
                    case Break brk:
                        if (brk.Type?.Value == BreakValues.Page)
                        {
                            // Close the current segment; subsequent inline items go into a
                            // fresh one. A page-type <w:br> interrupts the current line
                            // rather than rendering inline.
                            segments.Add(new List<InlineItem>(current));
                            // The closed segment is a copy, so clearing here keeps it intact;
                            // current must stay the same list instance because the caller keeps
                            // using it after this run.
                            current.Clear();
                        }
                        else
                        {
                            current.Add(new LineBreakItem(style));
                        }
                        break;
                    case CarriageReturn:
                        current.Add(new LineBreakItem(style));
                        break;
                    case Drawing drawing:
                        var image = ImageResolver.TryResolve(run, drawing, style, warnings);
                        if (image is not null) current.Add(image);
                        break;
                }
            }
        }

        private static IEnumerable<(string text, bool whitespace)> Tokenize(string text)
        {
            // Split into alternating runs of word characters and whitespace characters.
            // Each returned token carries the whitespace flag so LineBreaker can handle
            // wrap at a whitespace boundary.
            var sb = new StringBuilder();
            bool? lastWs = null;
            foreach (var ch in text)
            {
                var isWs = char.IsWhiteSpace(ch);
                // A token ends only where whitespace flips, so "ab  cd" gives "ab", "  ", "cd",
                // and a tab inside text is whitespace, not a TabItem.
                if (lastWs.HasValue && isWs != lastWs.Value)
                {
                    yield return (sb.ToString(), lastWs.Value);
                    sb.Clear();
                }
                sb.Append(ch);
                lastWs = isWs;
            }
            if (sb.Length > 0)
            {
                // lastWs is set whenever the buffer is non-empty, so the null-forgiving access
                // cannot fail.
                yield return (sb.ToString(), lastWs!.Value);
            }
        }
    }
}
