namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// One inline item in a paragraph's flow.
/// Subtypes: <see cref="TextItem"/> (text + style), <see cref="TabItem"/>, <see cref="LineBreakItem"/>, <see cref="ImageItem"/>.
/// </summary>
internal abstract record InlineItem(RunStyle Style);

/// <summary>A piece of text (a word or a run of whitespace) with its style.</summary>
internal sealed record TextItem(RunStyle Style, string Text, bool IsWhitespace) : InlineItem(Style);

/// <summary>Tab character (<c>w:tab</c>).</summary>
internal sealed record TabItem(RunStyle Style) : InlineItem(Style);

/// <summary>Inline line break (<c>w:br</c>).</summary>
internal sealed record LineBreakItem(RunStyle Style) : InlineItem(Style);

/// <summary>Inline image (<c>w:drawing</c>): bytes PDFsharp can decode and the size in points.</summary>
internal sealed record ImageItem(RunStyle Style, byte[] ImageBytes, double WidthPt, double HeightPt) : InlineItem(Style);
