using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Page geometry in POINTS. All units the layout passes downstream use. Mirrors the
/// twips-from-source values from <see cref="SolneTor.Core.Docx.DocxBasicProps"/>'s
/// PageWidth/PageHeight/Margins, converted to points by <see cref="Units"/>.
/// </summary>
/// <remarks>
/// DPI is always explicit — twips are how OOXML natively
/// stores measurements; converting to points (1/72 inch) at this boundary keeps
/// the downstream layout pipeline DPI-independent.
/// </remarks>
internal sealed record PageGeometry(
    double PageWidthPt, double PageHeightPt,
    double MarginTopPt, double MarginBottomPt, double MarginLeftPt, double MarginRightPt,
    double HeaderDistancePt, double FooterDistancePt)
{
    /// <summary>US-Letter (8.5"×11") with 1" margins — the safe default when the source
    /// docx omits a &lt;w:sectPr&gt;.</summary>
    public static readonly PageGeometry UsLetterDefault = new(
        PageWidthPt: 612.0, PageHeightPt: 792.0,
        MarginTopPt: 72.0, MarginBottomPt: 72.0, MarginLeftPt: 72.0, MarginRightPt: 72.0,
        HeaderDistancePt: 36.0, FooterDistancePt: 36.0);

    public double ContentLeft => MarginLeftPt;
    /// <summary>
    /// Y grows downward from the page top, so ContentBottom is measured from the top edge. With the
    /// Letter default, ContentRight = 612 − 72 = 540, ContentWidth = 468 and ContentBottom = 792 −
    /// 72 = 720.
    /// </summary>
    public double ContentRight => PageWidthPt - MarginRightPt;
    public double ContentWidth => ContentRight - ContentLeft;
    public double ContentTop => MarginTopPt;
    public double ContentBottom => PageHeightPt - MarginBottomPt;

    /// <summary>Factory from model's <see cref="SectionProperties"/> (the final-section
    /// shared sectPr in word/document.xml). Falls back to <see cref="UsLetterDefault"/>
    /// per-field rather than wholesale when individual values are absent — an authored
    /// sectPr can omit, say, header distance while still specifying the page size.</summary>
    public static PageGeometry FromSectionProperties(SectionProperties? sectPr)
    {
        // A missing sectPr takes the default as a whole; per-field fallback applies only when a
        // sectPr exists.
        if (sectPr is null) return UsLetterDefault;
        PageGeometry fallback = UsLetterDefault;

        // Only the first pgSz is read; any later duplicates are ignored.
        PageSize? pageSize = sectPr.Elements<PageSize>().FirstOrDefault();
        // At 20 twips per point, a width of 12240 twips becomes 612 pt.
        double pageWidth = pageSize?.Width?.Value is { } w ? Units.TwipsToPoints(w) : fallback.PageWidthPt;
        double pageHeight = pageSize?.Height?.Value is { } h ? Units.TwipsToPoints(h) : fallback.PageHeightPt;

        // If pgMar is absent, all six distances, header and footer included, come from the
        // default.
        PageMargin? margin = sectPr.Elements<PageMargin>().FirstOrDefault();
        double marginTop = margin?.Top?.Value is { } t ? Units.TwipsToPoints(t) : fallback.MarginTopPt;
        double marginBottom = margin?.Bottom?.Value is { } b ? Units.TwipsToPoints(b) : fallback.MarginBottomPt;
        double marginLeft = margin?.Left?.Value is { } l ? Units.TwipsToPoints(l) : fallback.MarginLeftPt;
        double marginRight = margin?.Right?.Value is { } r ? Units.TwipsToPoints(r) : fallback.MarginRightPt;
        double header = margin?.Header?.Value is { } hd ? Units.TwipsToPoints(hd) : fallback.HeaderDistancePt;
        double footer = margin?.Footer?.Value is { } fd ? Units.TwipsToPoints(fd) : fallback.FooterDistancePt;

        // Values are not checked against each other, so margins larger than the page give a zero
        // or negative ContentWidth.
        return new PageGeometry(pageWidth, pageHeight, marginTop, marginBottom, marginLeft, marginRight, header, footer);
    }
}

/// <summary>
/// A paragraph after measure + line-break layout, ready for placement: its
/// borrowed <see cref="ParagraphBlock"/>s (one or more lines' worth), the total
/// height this paragraph needs in its column, and everything the paint step
/// needs to draw it without re-resolving styles (left indent for nested lists,
/// the resolved spacing for adjacent-paragraph collapse, the list marker text).
/// </summary>
internal sealed record LaidOutParagraph(
    IReadOnlyList<ParagraphBlock> Blocks,
    double HeightPt,
    ParagraphStyle Style,
    double SpacingBeforePt,
    double SpacingAfterPt,
    ListMarker? Marker);
