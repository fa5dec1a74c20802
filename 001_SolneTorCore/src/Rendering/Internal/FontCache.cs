/*
 * Turns a run style into a PDFsharp font, first mapping the requested family through
 * FontFamilyMapper to one of the bundled families, so requested names that classify alike share
 * one cached XFont.
 */
using PdfSharp.Drawing;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Builds and memoizes PDFsharp <see cref="XFont"/> instances, keyed by the already-mapped
/// canonical family plus size/style flags.
/// </summary>
internal sealed class FontCache
{
    private readonly Dictionary<(string Family, double Size, bool Bold, bool Italic, bool Underline), XFont> _fonts = new();

    public XFont Get(RunStyle style)
    {
        var family = FontFamilyMapper.ToPdfSharpFamilyName(FontFamilyMapper.Classify(style.RequestedFamily));
        // The key holds the mapped family, not the requested one, so Arial and Calibri runs at
        // 11pt bold share one entry.
        var key = (family, style.FontSizePt, style.Bold, style.Italic, style.Underline);
        if (_fonts.TryGetValue(key, out var existing)) return existing;

        var fontStyle = XFontStyleEx.Regular;
        if (style.Bold) fontStyle |= XFontStyleEx.Bold;
        if (style.Italic) fontStyle |= XFontStyleEx.Italic;
        if (style.Underline) fontStyle |= XFontStyleEx.Underline;

        var font = new XFont(family, style.FontSizePt, fontStyle);
        _fonts[key] = font;
        return font;
    }
}
