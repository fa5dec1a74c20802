namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Per-run style after attribute accumulation. FontSizePt is an absolute point
/// size.
/// </summary>
internal sealed record RunStyle(
    double FontSizePt,
    bool Bold,
    bool Italic,
    bool Underline,
    string ColorHex,
    string? RequestedFamily)
{
    /// <summary>
    /// Plain 11 pt run; its colour comes from the DocxComfortable profile's body colour, so
    /// changing that profile changes this default.
    /// </summary>
    public static readonly RunStyle Default = new(
        11,
        false,
        false,
        false,
        RenderStyleProfile.DocxComfortable.BodyColorHex,
        null);
}

internal sealed record DocDefaults(RunStyle Run, ParagraphStyle Paragraph)
{
    /// <summary>
    /// Pairs the two type defaults above.
    /// </summary>
    public static readonly DocDefaults Fallback = new(RunStyle.Default, ParagraphStyle.Default);
}

/// <summary>
/// One border side of a document-IR cell (a single value per side).
/// </summary>
internal sealed record CellBorderSpec(double WidthPt, string ColorHex);
