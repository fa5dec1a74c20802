using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Indexed view of the document's style part. Styles are kept in dictionaries keyed by style id so chain walking
/// does not rescan the part, and <see cref="Empty"/> lets a document with no styles part resolve the same path.
/// </summary>
internal sealed class StyleSheet
{
    /// <summary>A sheet with no styles, used when the document has no styles part.</summary>
    public static readonly StyleSheet Empty = new(
        new Dictionary<string, Style>(StringComparer.Ordinal),
        new Dictionary<string, Style>(StringComparer.Ordinal),
        new Dictionary<string, Style>(StringComparer.Ordinal));

    /// <summary>
    /// Ordinal keys make style id lookups case-sensitive, so ids differing only in case are
    /// distinct styles.
    /// </summary>
    private readonly Dictionary<string, Style> _paragraphStyles;
    private readonly Dictionary<string, Style> _characterStyles;
    private readonly Dictionary<string, Style> _tableStyles;

    private StyleSheet(
        Dictionary<string, Style> paragraphStyles,
        Dictionary<string, Style> characterStyles,
        Dictionary<string, Style> tableStyles)
    {
        _paragraphStyles = paragraphStyles;
        _characterStyles = characterStyles;
        _tableStyles = tableStyles;
    }

    /// <summary>Indexes the styles part of a document. Styles are grouped by their <c>w:type</c> attribute.</summary>
    public static StyleSheet Load(MainDocumentPart mainPart)
    {
        // A missing styles part maps to the shared empty sheet, so chain lookups still work and
        // always return empty chains.
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        if (styles is null)
        {
            return Empty;
        }

        var paragraphStyles = new Dictionary<string, Style>(StringComparer.Ordinal);
        var characterStyles = new Dictionary<string, Style>(StringComparer.Ordinal);
        var tableStyles = new Dictionary<string, Style>(StringComparer.Ordinal);

        foreach (var style in styles.Elements<Style>())
        {
            var styleId = style.StyleId?.Value;
            // Styles without an id cannot be referenced, so they are skipped rather than indexed.
            if (string.IsNullOrEmpty(styleId))
            {
                continue;
            }

            var type = style.Type?.Value;
            if (type == StyleValues.Character)
            {
                // A later style with the same id and type replaces an earlier one.
                characterStyles[styleId] = style;
            }
            else if (type == StyleValues.Table)
            {
                tableStyles[styleId] = style;
            }
            else
            {
                // Styles with no type attribute, and numbering styles, land with the paragraph
                // styles, so a paragraph lookup can also reach them.
                paragraphStyles[styleId] = style;
            }
        }

        return new StyleSheet(paragraphStyles, characterStyles, tableStyles);
    }

    /// <summary>Each style's <c>w:basedOn</c> chain for a paragraph style, the root ancestor first.</summary>
    public IReadOnlyList<Style> ParagraphChain(string? styleId) => BuildChain(_paragraphStyles, styleId);

    /// <summary>Each style's <c>w:basedOn</c> chain for a character style, the root ancestor first.</summary>
    public IReadOnlyList<Style> CharacterChain(string? styleId) => BuildChain(_characterStyles, styleId);

    /// <summary>Each style's <c>w:basedOn</c> chain for a table style, the root ancestor first.</summary>
    public IReadOnlyList<Style> TableChain(string? styleId) => BuildChain(_tableStyles, styleId);

    /// <summary>
    /// Walks the <c>w:basedOn</c> chain from a style id, guarding against missing entries and cycles through a
    /// visited set, then reverses the result so the root ancestor comes first and the named style last.
    /// </summary>
    private static List<Style> BuildChain(Dictionary<string, Style> byId, string? styleId)
    {
        var chain = new List<Style>();
        var visited = new HashSet<string>(StringComparer.Ordinal);

        string? current = styleId;
        // The walk stops at an empty id, a repeated id (a basedOn cycle) or an id missing from
        // this dictionary. A basedOn pointing at a style of another type therefore ends the chain
        // there.
        while (!string.IsNullOrEmpty(current) && visited.Add(current) && byId.TryGetValue(current, out var style))
        {
            chain.Add(style);
            current = style.BasedOn?.Val?.Value;
        }

        // Reversed so callers apply layers root first and later styles override earlier ones.
        chain.Reverse();
        return chain;
    }
}
