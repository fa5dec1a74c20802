using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Entry point for style resolution inside one document. Holds the defaults and the style sheets so the layout
/// engine resolves every run and paragraph through one narrow surface.
/// </summary>
internal sealed class StyleContext
{
    /// <summary>
    /// Private so every instance comes from Load, which always supplies all three parts.
    /// </summary>
    private StyleContext(DocDefaults docDefaults, StyleSheet styles, ListNumbering numbering)
    {
        DocDefaults = docDefaults;
        Styles = styles;
        Numbering = numbering;
    }

    public DocDefaults DocDefaults { get; }

    public StyleSheet Styles { get; }

    public ListNumbering Numbering { get; }

    /// <summary>Builds a context from the main document part. Missing parts simply contribute nothing.</summary>
    public static StyleContext Load(MainDocumentPart mainPart)
    {
        return new StyleContext(StyleResolver.ReadDocDefaults(mainPart), StyleSheet.Load(mainPart), ListNumbering.Load(mainPart));
    }

    /// <summary>Resolves the paragraph and paragraph-mark run styles. The style is re-read for each call.</summary>
    public (ParagraphStyle Paragraph, RunStyle ParagraphMarkRun) ResolveParagraph(Paragraph paragraph)
    {
        return StyleResolver.ResolveParagraph(Styles, paragraph, DocDefaults, Numbering);
    }

    /// <summary>Resolves one run's effective style given the paragraph's mark run.</summary>
    public RunStyle ResolveRun(RunProperties? rPr, RunStyle paragraphMarkRun)
    {
        return StyleResolver.ResolveRun(Styles, rPr, paragraphMarkRun);
    }

    /// <summary>Resolves the marker painted at the head of a numbered paragraph.</summary>
    public ListMarker ResolveListMarker(NumberingRef reference, RunStyle inheritedRunStyle)
    {
        return Numbering.ResolveMarker(reference, inheritedRunStyle);
    }
}

/// <summary>
/// Builds resolved style bases with the OOXML layering order: the document defaults, the style chain from the
/// root ancestor to the leaf, list numbering levels for a numbered paragraph, and finally direct properties.
/// The earlier layers resolve first so the later layer's null properties keep the inherited value.
/// </summary>
internal static class StyleResolver
{
    /// <summary>Reads the document defaults, falling back to the built-in defaults when a part or element is missing.</summary>
    public static DocDefaults ReadDocDefaults(MainDocumentPart mainPart)
    {
        // A missing styles part or docDefaults element leaves these null, and the null layer below
        // returns the built-in default unchanged.
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var docDefaults = styles?.DocDefaults;

        var runFromDefaults = docDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        var baseRun = ApplyRunLayer(runFromDefaults, RunStyle.Default);

        var paragraphFromDefaults = docDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
        var baseParagraph = ApplyParagraphLayer(paragraphFromDefaults, ParagraphStyle.Default);

        return new DocDefaults(baseRun, baseParagraph);
    }

    /// <summary>
    /// Resolves a paragraph's effective paragraph and paragraph-mark run styles. Nothing here is cached, so edits
    /// to the document are always picked up.
    /// </summary>
    public static (ParagraphStyle Paragraph, RunStyle ParagraphMarkRun) ResolveParagraph(
        StyleSheet styles,
        Paragraph paragraph,
        DocDefaults docDefaults,
        ListNumbering numbering)
    {
        var direct = paragraph.ParagraphProperties;
        var styleId = direct?.GetFirstChild<ParagraphStyleId>()?.Val?.Value;
        // An unknown or absent style id yields an empty chain, so the paragraph falls straight
        // through to the document defaults.
        var chain = styles.ParagraphChain(styleId);

        // Both accumulators start from the defaults so that each chain layer only overrides what
        // it defines.
        ParagraphStyle paragraphStyle = docDefaults.Paragraph;
        RunStyle paragraphMarkStyle = docDefaults.Run;

        foreach (var style in chain)
        {
            paragraphStyle = ApplyParagraphLayer(style.StyleParagraphProperties, paragraphStyle);
            // The paragraph style's run properties shape the paragraph mark, which later becomes
            // the base every run in the paragraph inherits from.
            paragraphMarkStyle = ApplyRunLayer(style.StyleRunProperties, paragraphMarkStyle);
        }

        // A direct numbering reference wins over any inherited one; only when the paragraph has
        // none is the style chain searched.
        var numberingRef = ListNumbering.TryReadRef(direct) ?? ReadNumberingRefFromChain(chain);
        if (numberingRef is not null)
        {
            // The list level sits between the style chain and direct formatting, so a level's
            // indent overrides the style's but direct indentation still overrides the level.
            paragraphStyle = ApplyParagraphLayer(numbering.LevelParagraphProperties(numberingRef), paragraphStyle);
        }

        paragraphStyle = ApplyParagraphLayer(direct, paragraphStyle);
        // The resolved reference is stored even when it came from a style, so marker resolution
        // does not have to repeat the chain search.
        paragraphStyle = paragraphStyle with { Numbering = numberingRef };

        return (paragraphStyle, paragraphMarkStyle);
    }

    /// <summary>Resolves one run (<c>w:r</c>) effective style: the paragraph mark run, then the character style chain, then direct.</summary>
    public static RunStyle ResolveRun(StyleSheet styles, RunProperties? rPr, RunStyle paragraphMarkRun)
    {
        var styleId = rPr?.GetFirstChild<Wordprocessing.RunStyle>()?.Val?.Value;
        var chain = styles.CharacterChain(styleId);

        // Runs start from the paragraph mark style rather than the document defaults, so
        // paragraph-style fonts and sizes flow into every run.
        var style = paragraphMarkRun;
        foreach (var chainStyle in chain)
        {
            style = ApplyRunLayer(chainStyle.StyleRunProperties, style);
        }

        return ApplyRunLayer(rPr, style);
    }

    /// <summary>Searches a chain from the leaf to the root for a numbering reference on a paragraph.</summary>
    private static NumberingRef? ReadNumberingRefFromChain(IReadOnlyList<Style> chain)
    {
        // Walks from the leaf because the chain is stored root first, so the nearest style that
        // names a numbering reference is returned.
        for (var index = chain.Count - 1; index >= 0; index--)
        {
            var found = ListNumbering.TryReadRef(chain[index].StyleParagraphProperties);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Net effect of one run-properties container. Size, the toggles, the color, and the family each take effect
    /// only when the container defines the child element, so null values inherit through the fallback.
    /// </summary>
    internal static RunStyle ApplyRunLayer(OpenXmlElement? container, RunStyle fallback)
    {
        // A null container contributes nothing; callers rely on this to pass optional elements
        // without checking them.
        if (container is null)
        {
            return fallback;
        }

        var sizeText = container.GetFirstChild<FontSize>()?.Val?.Value;
        // Font size is stored in half-points, so a value of 24 becomes 12 pt. Text that does not
        // parse keeps the inherited size.
        var fontSizePt = sizeText is not null && double.TryParse(sizeText, out var halfPoints)
            ? Units.HalfPointsToPoints(halfPoints)
            : fallback.FontSizePt;

        var bold = container.GetFirstChild<Bold>();
        var italic = container.GetFirstChild<Italic>();
        var underline = container.GetFirstChild<Underline>();
        var colorText = container.GetFirstChild<Color>()?.Val?.Value;
        var fonts = container.GetFirstChild<RunFonts>();

        var colorHex = fallback.ColorHex;
        // "auto" leaves the inherited color in place instead of forcing a fixed color.
        if (colorText is not null && !string.Equals(colorText, "auto", StringComparison.OrdinalIgnoreCase))
        {
            colorHex = NormalizeHex(colorText);
        }

        var family = fallback.RequestedFamily;
        var ascii = fonts?.Ascii?.Value;
        // Only the ASCII font slot is read; a blank name keeps the inherited family.
        if (ascii is not null && !string.IsNullOrWhiteSpace(ascii))
        {
            family = ascii;
        }

        return new RunStyle(
            fontSizePt,
            bold is null ? fallback.Bold : bold.Val is null || bold.Val.Value,
            italic is null ? fallback.Italic : italic.Val is null || italic.Val.Value,
            underline is null ? fallback.Underline : underline.Val is not null && underline.Val.Value != UnderlineValues.None,
            colorHex,
            family);
    }

    /// <summary>
    /// Net effect of one paragraph-properties container. Like the run layer, each property takes effect only when
    /// the container defines it; a hanging indent is the same as a negative first-line indent.
    /// </summary>
    internal static ParagraphStyle ApplyParagraphLayer(OpenXmlElement? container, ParagraphStyle fallback)
    {
        if (container is null)
        {
            return fallback;
        }

        // Each property falls back independently, so a container that sets only alignment keeps
        // every inherited spacing and indent.
        var alignment = container.GetFirstChild<Justification>()?.Val?.Value ?? fallback.Alignment;

        var pageBreak = container.GetFirstChild<PageBreakBefore>();
        var pageBreakBefore = pageBreak is null ? fallback.PageBreakBefore : pageBreak.Val is null || pageBreak.Val.Value;

        var keepNext = container.GetFirstChild<KeepNext>();
        var keepWithNext = keepNext is null ? fallback.KeepWithNext : keepNext.Val is null || keepNext.Val.Value;

        var spacing = container.GetFirstChild<SpacingBetweenLines>();

        var spacingBeforePt = fallback.SpacingBeforePt;
        var spacingBeforeText = spacing?.Before?.Value;
        if (spacingBeforeText is not null && double.TryParse(spacingBeforeText, out var before))
        {
            spacingBeforePt = Units.TwipsToPoints(before);
        }

        var spacingAfterPt = fallback.SpacingAfterPt;
        var spacingAfterText = spacing?.After?.Value;
        if (spacingAfterText is not null && double.TryParse(spacingAfterText, out var after))
        {
            spacingAfterPt = Units.TwipsToPoints(after);
        }

        var lineMode = fallback.LineMode;
        var lineValue = fallback.LineValue;
        var lineText = spacing?.Line?.Value;
        if (lineText is not null && double.TryParse(lineText, out var line))
        {
            // When the rule is omitted it counts as auto, so a bare line value is read as a
            // multiple.
            var rule = spacing!.LineRule?.Value ?? LineSpacingRuleValues.Auto;
            if (rule == LineSpacingRuleValues.Auto)
            {
                lineMode = LineSpacingMode.Auto;
                // Auto line spacing is in 240ths of a line, so 360 means 1.5 lines. This value is
                // a ratio, not points.
                lineValue = line / 240.0;
            }
            else
            {
                lineMode = rule == LineSpacingRuleValues.Exact ? LineSpacingMode.Exact : LineSpacingMode.AtLeast;
                // Any non-auto rule other than exact is treated as at-least, and the value is in
                // twips, so 240 becomes 12 pt.
                lineValue = Units.TwipsToPoints(line);
            }
        }

        var indentLeft = fallback.IndentLeftPt;
        var indentRight = fallback.IndentRightPt;
        var firstLineIndent = fallback.FirstLineIndentPt;
        var indentation = container.GetFirstChild<Indentation>();
        if (indentation is not null)
        {
            var left = indentation.Left?.Value;
            if (left is not null && double.TryParse(left, out var leftTwips))
            {
                indentLeft = Units.TwipsToPoints(leftTwips);
            }

            var right = indentation.Right?.Value;
            if (right is not null && double.TryParse(right, out var rightTwips))
            {
                indentRight = Units.TwipsToPoints(rightTwips);
            }

            var hanging = indentation.Hanging?.Value;
            // Hanging takes precedence over first-line when both are present. Hanging 360 twips
            // becomes a first-line indent of -18 pt.
            if (hanging is not null && double.TryParse(hanging, out var hangingTwips))
            {
                firstLineIndent = -Units.TwipsToPoints(hangingTwips);
            }
            else
            {
                var firstLine = indentation.FirstLine?.Value;
                if (firstLine is not null && double.TryParse(firstLine, out var firstTwips))
                {
                    firstLineIndent = Units.TwipsToPoints(firstTwips);
                }
            }
        }

        // Built with "with" so that any fields this layer does not handle carry over from the
        // fallback untouched.
        return fallback with
        {
            Alignment = alignment,
            SpacingBeforePt = spacingBeforePt,
            SpacingAfterPt = spacingAfterPt,
            LineMode = lineMode,
            LineValue = lineValue,
            PageBreakBefore = pageBreakBefore,
            KeepWithNext = keepWithNext,
            IndentLeftPt = indentLeft,
            IndentRightPt = indentRight,
            FirstLineIndentPt = firstLineIndent,
        };
    }

    /// <summary>
    /// Normalizes a six-digit hex color to the <c>#RRGGBB</c> form the layout stores. Leading hashes are removed;
    /// input of any other length yields the fallback color.
    /// </summary>
    private static string NormalizeHex(string colorText)
    {
        var hex = colorText.TrimStart('#');
        // Any length other than six, including three-digit shorthand, yields black rather than the
        // inherited color.
        if (hex.Length != 6)
        {
            return "#000000";
        }

        // The digits keep their original case; no case normalization is done.
        return "#" + hex;
    }
}
