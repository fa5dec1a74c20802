namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Paragraf akışındaki satır-içi (inline) bir öğe.
/// Alt tipler: <see cref="TextItem"/> (text + stil), <see cref="TabItem"/>, <see cref="LineBreakItem"/>, <see cref="ImageItem"/>.
/// </summary>
internal abstract record InlineItem(RunStyle Style);

/// <summary>Bir metin parçası (kelime veya boşluk sekansı); stiliyle birlikte.</summary>
internal sealed record TextItem(RunStyle Style, string Text, bool IsWhitespace) : InlineItem(Style);

/// <summary>Tab karakteri (<c>w:tab</c>).</summary>
internal sealed record TabItem(RunStyle Style) : InlineItem(Style);

/// <summary>Satır içi kırma (<c>w:br</c>).</summary>
internal sealed record LineBreakItem(RunStyle Style) : InlineItem(Style);

/// <summary>Satır içi görsel (<c>w:drawing</c>): PDFsharp'ın çözebildiği baytlar ve nokta cinsinden boyut.</summary>
internal sealed record ImageItem(RunStyle Style, byte[] ImageBytes, double WidthPt, double HeightPt) : InlineItem(Style);
