using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using SolneTor.Core.Pdf.Fonts;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Draws a header/footer part's paragraphs into a band across the top (or bottom) of each
/// page. Reuses the same paragraph layout/draw path the body uses.
/// </summary>
internal static class HeaderFooterRenderer
{
    /// <summary>
    /// Draws the paragraphs into a band whose top edge is <paramref name="bandTopY"/>, or, with
    /// <paramref name="alignBottom"/>, whose bottom edge is there (a footer ends at the footer
    /// distance above the page bottom); returns nothing (the band height is whatever the
    /// paragraphs lay out to).
    /// </summary>
    public static void Draw(
        XGraphics gfx,
        IEnumerable<Paragraph> paragraphs,
        PageGeometry geometry,
        StyleContext styleContext,
        double bandTopY,
        FontCache fonts,
        RenderWarnings warnings,
        bool alignBottom = false)
    {
        // Everything is laid out before drawing, so a bottom-aligned band can be lifted by its
        // whole height.
        var laidOutParagraphs = new List<LaidOutParagraph>();
        foreach (var paragraph in paragraphs)
        {
            // Watermarks in Word live in a VML <v:textpath> inside a <w:pict>, not in
            // ordinary text, so the paragraph text path below never sees them. Detect and
            // draw the watermark text as a semi-transparent diagonal string.
            string? watermarkText = FindVmlTextPathString(paragraph);
            // A paragraph holding a watermark is drawn only as the watermark. Any ordinary text in
            // the same paragraph is skipped by the continue.
            if (watermarkText is not null)
            {
                DrawDiagonalWatermark(gfx, geometry, watermarkText);
                // AddOnce keeps a header repeated on every page from adding the same warning once
                // per page.
                warnings.AddOnce(RenderWarningCatalog.WatermarkDrawn);
                continue;
            }

            var (paragraphStyle, baseRunStyle) = styleContext.ResolveParagraph(paragraph);
            var segments = InlineContentBuilder.BuildSegments(paragraph, baseRunStyle, styleContext, warnings);
            // The segments are flattened into one run list because the header band lays the
            // paragraph out as a single block, with no page breaks inside it.
            var content = segments.SelectMany(s => s).ToList();
            // List markers are resolved only for numbered paragraphs. The marker stays null
            // otherwise.
            var marker = paragraphStyle.Numbering is not null
                ? styleContext.ResolveListMarker(paragraphStyle.Numbering, baseRunStyle)
                : null;
            laidOutParagraphs.Add(ParagraphLayout.Compute(content, paragraphStyle, geometry.ContentWidth, gfx, fonts, marker));
        }

        // Each paragraph starts where the previous one ended, so the band grows downward from its
        // top with no height limit.
        var cursorY = alignBottom ? bandTopY - laidOutParagraphs.Sum(p => p.HeightPt) : bandTopY;
        foreach (var laidOut in laidOutParagraphs)
        {
            ParagraphLayout.Draw(gfx, laidOut, geometry.ContentLeft, cursorY, geometry.ContentWidth, fonts);
            cursorY += laidOut.HeightPt;
        }
    }

    /// <summary>
    /// Unwraps a VML watermark — a <c>&lt;w:pict&gt;</c> holding a <c>&lt;v:textpath&gt;</c>
    /// whose <c>string</c> attribute is the watermark text. OpenXml surfaces
    /// <c>v:textpath</c> as a typed <see cref="TextPath"/> element with a <c>String</c>
    /// property, so no raw-XML search is needed.
    /// </summary>
    private static string? FindVmlTextPathString(Paragraph paragraph)
    {
        // Only the first non-empty textpath in the first picture that has one is used. Other
        // watermark strings in the paragraph are ignored.
        foreach (var picture in paragraph.Descendants<Picture>())
        {
            var textPath = picture.Descendants<TextPath>().FirstOrDefault(tp => !string.IsNullOrEmpty(tp.String?.Value));
            if (textPath?.String?.Value is { } value)
                return value;
        }
        return null;
    }

    /// <summary>
    /// Draws the watermark as a single, semi-transparent gray line rotated -45° about the
    /// page center, sized from <c>gfx.MeasureString</c>.
    /// </summary>
    private static void DrawDiagonalWatermark(XGraphics gfx, PageGeometry geometry, string text)
    {
        var font = new XFont(SolneTorFontResolver.SansFamilyName, 54, XFontStyleEx.Bold);
        // Alpha 90 of 255 makes the gray about 35% opaque, so page text stays readable underneath.
        var brush = new XSolidBrush(XColor.FromArgb(90, 128, 128, 128));
        var measured = gfx.MeasureString(text, font);
        // The center is taken from the full page size, not the content area, so the watermark is
        // centered on the sheet whatever the margins are.
        var center = new XPoint(geometry.PageWidthPt / 2, geometry.PageHeightPt / 2);

        // Save and Restore bracket the rotation so that later header, footer or body drawing is
        // not drawn rotated. The finally block restores the state even if DrawString throws.
        gfx.Save();
        try
        {
            gfx.RotateAtTransform(-45, center);
            gfx.DrawString(
                text,
                font,
                brush,
                new XRect(center.X - measured.Width / 2, center.Y - measured.Height / 2, measured.Width, measured.Height),
                XStringFormats.TopLeft);
        }
        finally
        {
            gfx.Restore();
        }
    }
}
