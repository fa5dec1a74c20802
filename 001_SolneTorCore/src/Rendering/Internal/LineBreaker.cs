/*
 * Greedily wraps a flat list of inline items into measured text lines. Each text item is measured
 * with the given graphics context and font cache and added to a current-line accumulator. The
 * accumulator is flushed into a TextLine when a break item arrives or the next word would overflow
 * the width limit. The first line has its own width limit and every later line uses the body
 * width. Line height comes from the paragraph's spacing mode, applied to the largest font size on
 * that line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Drawing;

namespace SolneTor.Core.Rendering.Internal
{
    internal static class LineBreaker
    {
        public static List<TextLine> Wrap(
            IReadOnlyList<InlineItem> items,
            double bodyWidthPt,
            double firstLineWidthPt,
            ParagraphStyle paragraphStyle,
            XGraphics gfx,
            FontCache fonts)
        {
            var lines = new List<TextLine>();
            // Current-line accumulator of measured text and tab segments.
            var current = new List<(RunStyle style, string text, double width)>();
            double runningWidth = 0;

            // Only the first produced line gets firstLineWidthPt; once any line has been finished,
            // every later width check uses bodyWidthPt.
            double CurrentMaxWidth() => lines.Count == 0 ? firstLineWidthPt : bodyWidthPt;

            void FinishLine()
            {
                var segs = new List<LineSegment>(current.Count);
                double x = 0;
                foreach (var (st, text, width) in current)
                {
                    segs.Add(new LineSegment(st, text, x, width));
                    x += width;
                }
                // Max font size in the line drives the line height.
                double maxFont = current.Count > 0 ? current.Max(c => c.style.FontSizePt) : 11;
                // An empty line, such as two breaks in a row, still gets a height, based on 11pt
                // because there are no segments to take a size from.
                var lineHeight = ResolveLineHeight(paragraphStyle, maxFont);
                // CurrentMaxWidth is read before the add, so each line records the limit it was
                // wrapped against; x is now the summed width of its segments.
                lines.Add(new TextLine(segs, x, CurrentMaxWidth(), lineHeight));
                current.Clear();
                runningWidth = 0;
            }

            foreach (var item in items)
            {
                switch (item)
                {
                    case LineBreakItem:
                        FinishLine();
                        break;

                    case TabItem tab:
                    {
                        var max = CurrentMaxWidth();
                        // Advance to the next 0.5" (36pt) tab stop measured from line start.
                        var stop = 36.0;
                        // With runningWidth 50, floor(50/36)+1 = 2, so next = 72 and the tab is
                        // 22pt wide; at exactly 72 it jumps to 108, so a stop never has zero
                        // width.
                        var next = (System.Math.Floor(runningWidth / stop) + 1) * stop;
                        // Clamped to the room left on the line, which makes the width zero or
                        // negative when the line is already full.
                        var width = System.Math.Min(next - runningWidth, max - runningWidth);
                        if (width <= 0)
                        {
                            FinishLine();
                            // After the forced break the tab starts the new line at 0, so it spans
                            // one full 36pt stop.
                            width = stop;
                        }
                        current.Add((tab.Style, string.Empty, width));
                        runningWidth += width;
                        break;
                    }

                    case TextItem t:
                    {
                        var font = fonts.Get(t.Style);
                        double w = t.Text.Length == 0 ? 0 : gfx.MeasureString(t.Text, font).Width;
                        var max = CurrentMaxWidth();
                        if (t.IsWhitespace)
                        {
                            // Whitespace at end-of-line is dropped (doesn't start a new line).
                            if (current.Count > 0)
                            {
                                // Whitespace that arrives on an empty line is skipped by the outer
                                // check, so no line begins with spaces.
                                if (runningWidth + w > max)
                                {
                                    FinishLine();
                                    // Drop the whitespace itself to mirror Word behavior.
                                }
                                else
                                {
                                    current.Add((t.Style, t.Text, w));
                                    runningWidth += w;
                                }
                            }
                        }
                        else
                        {
                            // A word wider than the whole limit is still placed when the line is
                            // empty, so it sits alone and overflows.
                            if (runningWidth + w > max && current.Count > 0)
                            {
                                FinishLine();
                            }
                            current.Add((t.Style, t.Text, w));
                            runningWidth += w;
                        }
                        break;
                    }
                }
            }
            // Flushes the trailing line; because this always runs, empty input or a trailing break
            // still yields one more, empty line.
            FinishLine();
            return lines;
        }

        internal static double ResolveLineHeight(ParagraphStyle style, double maxFontSizePt)
        {
            // Single line spacing is taken as 1.15 × the largest font size in the line.
            var one = maxFontSizePt * 1.15;
            // Auto treats LineValue as a multiplier, e.g. a 12pt font with 1.5 gives 12 × 1.15 ×
            // 1.5 = 20.7pt; Exact ignores font size; AtLeast keeps the larger of the two.
            return style.LineMode switch
            {
                LineSpacingMode.Auto => one * style.LineValue,
                LineSpacingMode.Exact => style.LineValue,
                LineSpacingMode.AtLeast => Math.Max(style.LineValue, one),
                _ => one
            };
        }
    }
}
