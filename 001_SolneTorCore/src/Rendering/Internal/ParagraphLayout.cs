using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Turns a paragraph's inline items into wrapped blocks and draws them onto a PDF page.
///
/// This is what keeps paragraphs from running off the right edge of the page. The plan:
///   1. measure every text run with the same font the renderer will draw with
///   2. pack words into lines (<see cref="LineBreaker"/>)
///   3. split the paragraph into "blocks" — runs of text, and any embedded image on
///      its own line — so an image can sit in the middle of a paragraph without
///      forcing the whole paragraph off onto its own line / pushing it wider
///   4. on draw, horizontally place each text line per the paragraph's alignment
/// </summary>
internal static class ParagraphLayout
{
    private const double DefaultMarkerGapPt = 18d;

    /// <summary>
    /// Lays one paragraph out at a given width. <paramref name="marker"/> (a bullet
    /// or number) is kept separately so it can be drawn beside the first line of the
    /// wrapped text.
    /// </summary>
    public static LaidOutParagraph Compute(
        IReadOnlyList<InlineItem> items,
        ParagraphStyle style,
        double maxWidthPt,
        XGraphics gfx,
        FontCache fonts,
        ListMarker? marker)
    {
        // Clamped to 1 so that indents wider than the available width never give a zero or
        // negative wrap width.
        var bodyWidth = System.Math.Max(1, maxWidthPt - style.IndentLeftPt - style.IndentRightPt);

        // When there's a bullet/number, the first line's text starts at the left indent.
        // Otherwise the first line is indented by FirstLineIndentPt, the rest by IndentLeftPt.
        var firstLineWidth = marker != null
            ? bodyWidth
            : System.Math.Max(1, bodyWidth - style.FirstLineIndentPt);
        var blocks = new List<ParagraphBlock>();
        var textBuffer = new List<InlineItem>();
        var isFirstTextBlockOverall = true;

        // With forceEvenIfEmpty, an empty buffer still produces a text block. This is how a
        // paragraph with no items keeps a line of height.
        void FlushText(bool forceEvenIfEmpty)
        {
            if (textBuffer.Count == 0 && !forceEvenIfEmpty)
            {
                return;
            }

            var width = isFirstTextBlockOverall ? firstLineWidth : bodyWidth;
            // The first text block gets the first-line width, and every line after that wraps at
            // the body width. Text that follows an image always starts at the body width.
            var lines = LineBreaker.Wrap(textBuffer, bodyWidth, width, style, gfx, fonts);
            blocks.Add(new TextBlock(lines));
            textBuffer.Clear();
            // Cleared after the first flush, so only one block in the paragraph ever uses the
            // reduced first-line width.
            isFirstTextBlockOverall = false;
        }

        foreach (var item in items)
        {
            if (item is ImageItem image)
            {
                FlushText(false);
                // The image takes the first line, as Draw places it, so text after it wraps at
                // the body width even when no text came before the image.
                isFirstTextBlockOverall = false;

                // Fit the image to the body width, keeping its aspect ratio.
                var fittedW = System.Math.Min(image.WidthPt, bodyWidth);
                // Only images wider than the body are scaled, and the height keeps the same ratio.
                // For example, a 400×200 image in a 300pt body becomes 300×150. Narrower images
                // keep their own size.
                var fittedH = fittedW < image.WidthPt ? image.HeightPt * (fittedW / image.WidthPt) : image.HeightPt;

                blocks.Add(new ImageBlock(image.ImageBytes, fittedW, fittedH));
            }
            else
            {
                textBuffer.Add(item);
            }
        }

        // keep empty paragraphs as a blank line (so they still push content down)
        FlushText(blocks.Count == 0);

        // total height = spacing before + sum of block heights + spacing after
        double blocksHeight = blocks.Sum(b =>
        {
            switch (b)
            {
                case TextBlock tb:
                    return tb.Lines.Sum(l => l.HeightPt);
                case ImageBlock ib:
                    return ib.HeightPt;
                default:
                    return 0;
            }
        });
        var totalHeight = style.SpacingBeforePt + blocksHeight + style.SpacingAfterPt;

        // Spacing is passed on its own so that Draw can offset the first block by SpacingBeforePt,
        // while totalHeight already includes both spacings.
        return new LaidOutParagraph(blocks, totalHeight, style, style.SpacingBeforePt, style.SpacingAfterPt, marker);
    }

    /// <summary>Draws a laid-out paragraph whose top edge is at <paramref name="topY"/>.</summary>
    public static void Draw(XGraphics gfx, LaidOutParagraph paragraph, double left, double topY, double contentWidth, FontCache fonts)
    {
        var y = topY + paragraph.SpacingBeforePt;
        var bodyLeft = left + paragraph.Style.IndentLeftPt;
        var bodyWidth = System.Math.Max(1, contentWidth - paragraph.Style.IndentLeftPt - paragraph.Style.IndentRightPt);

        // when there's a bullet/number, the first line's text starts AT
        // the left indent (FirstLineIndentPt is ignored then); otherwise the first line is
        // indented by FirstLineIndentPt and the rest by IndentLeftPt.
        var firstLineLeft = paragraph.Marker != null ? bodyLeft : bodyLeft + paragraph.Style.FirstLineIndentPt;
        var markerX = bodyLeft + paragraph.Style.FirstLineIndentPt;
        // Indents within 0.01pt of zero count as unindented. For example, with bodyLeft at 36 the
        // marker is drawn at 18, and the text stays at 36.
        if (paragraph.Marker != null && System.Math.Abs(paragraph.Style.FirstLineIndentPt) < 0.01)
        {
            // plain, unindented list item: push the bullet/number to the left of the text,
            // the text stays at the indent, always wrapping at the same left edge
            markerX = bodyLeft - DefaultMarkerGapPt;
        }

        var isFirstLineOfParagraph = true;
        for (var bIdx = 0; bIdx < paragraph.Blocks.Count; bIdx++)
        {
            var isLastBlock = bIdx == paragraph.Blocks.Count - 1;
            // A block is either text or an image. Any other kind is skipped without moving y.
            var textBlock = paragraph.Blocks[bIdx] as TextBlock;
            if (textBlock == null)
            {
                if (paragraph.Blocks[bIdx] is ImageBlock imageBlock)
                {
                    DrawImage(gfx, imageBlock, bodyLeft, y, bodyWidth);
                    y += imageBlock.HeightPt;
                    // An image block uses up the first line. If a paragraph starts with an image,
                    // its marker is never drawn.
                    isFirstLineOfParagraph = false;
                }

                continue;
            }

            for (var lIdx = 0; lIdx < textBlock.Lines.Count; lIdx++)
            {
                // Only the very last line of the paragraph counts as last, so lines that end a
                // text block just before an image are still justified.
                var isLastLineOverall = isLastBlock && lIdx == textBlock.Lines.Count - 1;
                var lineLeft = isFirstLineOfParagraph ? firstLineLeft : bodyLeft;
                if (isFirstLineOfParagraph && paragraph.Marker != null)
                {
                    DrawMarker(gfx, paragraph.Marker, markerX, y, textBlock.Lines[lIdx].HeightPt, fonts);
                }

                DrawLine(gfx, textBlock.Lines[lIdx], lineLeft, y, paragraph.Style.Alignment, fonts, isLastLineOverall);
                y += textBlock.Lines[lIdx].HeightPt;
                isFirstLineOfParagraph = false;
            }
        }
    }

    private static void DrawMarker(XGraphics gfx, ListMarker marker, double x, double y, double lineHeightPt, FontCache fonts)
    {
        var font = fonts.Get(marker.Style);
        var brush = new XSolidBrush(ColorFromHex(marker.Style.ColorHex));
        // The wide rectangle only anchors the marker's top-left corner at x. Its width does not
        // position the text.
        gfx.DrawString(marker.Text, font, brush, new XRect(x, y, 999, lineHeightPt), XStringFormats.TopLeft);
    }

    private static void DrawLine(XGraphics gfx, TextLine line, double left, double y, JustificationValues alignment, FontCache fonts, bool isLastLineInParagraph)
    {
        // A line with no segments draws nothing, but Draw still moves y down by its height, so the
        // blank line keeps its space.
        if (line.Segments.Count == 0)
        {
            return;
        }

        // Free width is the space left on the line. For example, with 300pt available and 240pt of
        // content, a centred line starts at 30 and a right-aligned line at 60.
        var free = line.AvailableWidthPt - line.ContentWidth;
        var originX = alignment == JustificationValues.Center
            ? free / 2
            : alignment == JustificationValues.Right ? free : 0;

        // full justification: when the line isn't the last in its paragraph
        // and there's any extra width, spread it across the spaces (between words) instead
        // of piling it all up at the right margin: add extraPerSpace after each whitespace segment.
        double extraPerSpace = 0;
        // The last line of a justified paragraph, and a line with no spare width, keep the
        // left-aligned origin of 0.
        if (alignment == JustificationValues.Both && !isLastLineInParagraph && free > 0)
        {
            // Only non-empty, all-whitespace segments count as word gaps.
            var spaceCount = line.Segments.Count(s => !string.IsNullOrEmpty(s.Text) && IsWhitespaceText(s.Text));
            if (spaceCount > 0)
            {
                extraPerSpace = free / spaceCount;
                originX = 0; // full justify always uses the whole line already
            }
        }

        var x = left + originX;
        foreach (var segment in line.Segments)
        {
            // Empty segments are not drawn.
            if (segment.Text.Length > 0)
            {
                var font = fonts.Get(segment.Style);
                var brush = new XSolidBrush(ColorFromHex(segment.Style.ColorHex));
                gfx.DrawString(
                    segment.Text,
                    font,
                    brush,
                    new XRect(x, y, segment.Width + extraPerSpace, line.HeightPt),
                    XStringFormats.TopLeft);
            }

            // Only whitespace segments get the extra width. For example, 20pt of free width over 4
            // spaces moves each following word 5pt further right.
            x += segment.Width + (IsWhitespaceText(segment.Text) ? extraPerSpace : 0);
        }
    }

    /// <summary>
    /// An empty string is not whitespace, so empty segments never receive justification space.
    /// </summary>
    private static bool IsWhitespaceText(string text) => text.Length > 0 && string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// The image is drawn at the size fitted in Compute, not scaled again here.
    /// </summary>
    private static void DrawImage(XGraphics gfx, ImageBlock image, double left, double y, double contentWidth)
    {
        // draw the embedded image at its fitted size, starting at the body's left edge
        using (var raw = new MemoryStream(image.Bytes, 0, image.Bytes.Length, writable: false, publiclyVisible: true))
        using (var xImage = XImage.FromStream(raw))
        {
            gfx.DrawImage(xImage, left, y, image.WidthPt, image.HeightPt);
        }
    }

    internal static XColor ColorFromHex(string? hex)
    {
        // Anything other than exactly "#" followed by six characters, including null, is drawn in
        // black.
        if (string.IsNullOrWhiteSpace(hex) || hex[0] != '#' || hex.Length != 7)
        {
            return XColors.Black;
        }

        // Each pair of characters is read as a base-16 byte for red, green and blue in turn.
        var r = System.Convert.ToInt32(hex.Substring(1, 2), 16);
        var g = System.Convert.ToInt32(hex.Substring(3, 2), 16);
        var b = System.Convert.ToInt32(hex.Substring(5, 2), 16);
        return XColor.FromArgb(r, g, b);
    }
}
