/*
 * Loads a Word document's numbering definitions into two maps: one from list instance ids to
 * abstract definition ids, and one from abstract ids to their per-level settings. It then builds
 * list markers paragraph by paragraph. Callers read a paragraph's reference with TryReadRef and
 * call ResolveMarker in document order, since each call advances this object's per-instance,
 * per-level counters and resets deeper ones. Marker text comes from the level's text template,
 * with placeholders replaced by counters formatted as decimal, letters or Roman numerals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Rendering.Internal;

internal sealed class ListNumbering
{
    public static readonly ListNumbering Empty = new ListNumbering(
        new Dictionary<int, int>(),
        new Dictionary<int, Dictionary<int, LevelDefinition>>());

    private readonly Dictionary<int, int> _numIdToAbstractId;
    private readonly Dictionary<int, Dictionary<int, LevelDefinition>> _levelsByAbstractId;
    /// <summary>
    /// Holds the last number issued for each instance id and level pair, and never resets apart
    /// from ResolveMarker's clearing of deeper levels, so one object numbers a single pass over one
    /// document.
    /// </summary>
    private readonly Dictionary<(int NumId, int Ilvl), int> _counters = new();

    private ListNumbering(
        Dictionary<int, int> numIdToAbstractId,
        Dictionary<int, Dictionary<int, LevelDefinition>> levelsByAbstractId)
    {
        _numIdToAbstractId = numIdToAbstractId;
        _levelsByAbstractId = levelsByAbstractId;
    }

    public static ListNumbering Load(MainDocumentPart mainPart)
    {
        var numbering = mainPart.NumberingDefinitionsPart?.Numbering;
        if (numbering is null)
        {
            return Empty;
        }

        var levelsByAbstract = new Dictionary<int, Dictionary<int, LevelDefinition>>();
        foreach (var abstractNum in numbering.Elements<AbstractNum>())
        {
            // An abstract definition without an id is skipped, as no instance could map to it.
            if (abstractNum.AbstractNumberId?.Value is not int abstractId)
            {
                continue;
            }

            var levels = new Dictionary<int, LevelDefinition>();
            foreach (var level in abstractNum.Elements<Level>())
            {
                // A level with no index is stored as level 0, and a later level with the same
                // index replaces an earlier one.
                var levelIndex = level.LevelIndex?.Value ?? 0;
                levels[levelIndex] = new LevelDefinition
                {
                    Format = level.NumberingFormat?.Val?.Value ?? NumberFormatValues.Decimal,
                    LevelText = level.LevelText?.Val?.Value ?? string.Empty,
                    Start = level.StartNumberingValue?.Val?.Value ?? 1,
                    ParagraphPropertiesContainer = level.PreviousParagraphProperties,
                    RunPropertiesContainer = level.NumberingSymbolRunProperties
                };
            }

            levelsByAbstract[abstractId] = levels;
        }

        var numIdMap = new Dictionary<int, int>();
        foreach (var instance in numbering.Elements<NumberingInstance>())
        {
            var numId = instance.NumberID?.Value;
            var abstractId = instance.GetFirstChild<AbstractNumId>()?.Val?.Value;
            // Instances missing either id are dropped, and a repeated instance id keeps only the
            // last mapping.
            if (numId is int n && abstractId is int a)
            {
                numIdMap[n] = a;
            }
        }

        return new ListNumbering(numIdMap, levelsByAbstract);
    }

    public static NumberingRef TryReadRef(OpenXmlElement? paragraphPropertiesContainer)
    {
        var numberingProperties = paragraphPropertiesContainer?.GetFirstChild<NumberingProperties>();
        var numId = numberingProperties?.GetFirstChild<NumberingId>()?.Val?.Value;
        // An id of 0 is treated the same as no numbering at all.
        if (numId is null or 0)
        {
            return null;
        }

        // A missing level reference means the top level, 0.
        var ilvl = numberingProperties?.GetFirstChild<NumberingLevelReference>()?.Val?.Value ?? 0;
        return new NumberingRef(numId.Value, ilvl);
    }

    public OpenXmlElement? LevelParagraphProperties(NumberingRef reference)
        => FindLevel(reference)?.ParagraphPropertiesContainer;

    public ListMarker? ResolveMarker(NumberingRef reference, RunStyle inheritedRunStyle)
    {
        var level = FindLevel(reference);
        if (level is null)
        {
            return null;
        }

        // Issuing a number at one level clears the deeper levels of the same instance, so the next
        // sublist restarts at its start value: items 1, a, b, 2 are followed by a again, not c.
        foreach (var key in _counters.Keys
            .Where(k => k.NumId == reference.NumId && k.Ilvl > reference.Ilvl)
            .ToList())
        {
            _counters.Remove(key);
        }

        var counterKey = (reference.NumId, reference.Ilvl);
        // The first use of a key yields the level's start value and each later use adds one, so a
        // start of 1 gives 1, 2, 3.
        var value = _counters.TryGetValue(counterKey, out var current)
            ? current + 1
            : level.Start;
        _counters[counterKey] = value;

        // Bullet levels always show a bullet character and ignore the level text.
        var marker = level.Format == NumberFormatValues.Bullet
            ? "\u2022"
            : FormatLevelText(level.LevelText, reference, level.Format, value);
        // The level's run properties are layered over the paragraph's inherited run style to style
        // the marker.
        var style = StyleResolver.ApplyRunLayer(level.RunPropertiesContainer, inheritedRunStyle);
        return new ListMarker(marker, style);
    }

    private LevelDefinition? FindLevel(NumberingRef reference)
    {
        if (!_numIdToAbstractId.TryGetValue(reference.NumId, out var abstractId))
        {
            return null;
        }

        return _levelsByAbstractId.TryGetValue(abstractId, out var levels)
            && levels.TryGetValue(reference.Ilvl, out var level)
                ? level
                : null;
    }

    private string FormatLevelText(
        string levelText,
        NumberingRef reference,
        NumberFormatValues ownFormat,
        int ownValue)
    {
        var sb = new StringBuilder(levelText.Length + 2);
        for (var index = 0; index < levelText.Length; index++)
        {
            var c = levelText[index];
            // A percent sign followed by a digit is a placeholder, where digit 1 means level 0.
            // Any other percent sign is copied literally.
            if (c == '%' && index + 1 < levelText.Length && char.IsDigit(levelText[index + 1]))
            {
                var refLevel = levelText[index + 1] - '0' - 1;
                if (refLevel == reference.Ilvl)
                {
                    sb.Append(FormatCounter(ownValue, ownFormat));
                }
                else
                {
                    var defLevel = _numIdToAbstractId.TryGetValue(reference.NumId, out var abstractId)
                        && _levelsByAbstractId.TryGetValue(abstractId, out var levels)
                        && levels.TryGetValue(refLevel, out var def)
                            ? def
                            : null;
                    // Other levels show their current counter. If none has been issued, they show
                    // the level's start value, or 1 when that level is undefined. For example,
                    // template "%1.%2." at level 1, with a level 0 counter of 3 and an own value
                    // of 2, gives "3.2.".
                    var value = _counters.TryGetValue((reference.NumId, refLevel), out var current)
                        ? current
                        : defLevel?.Start ?? 1;
                    sb.Append(FormatCounter(value, defLevel?.Format ?? NumberFormatValues.Decimal));
                }

                // Skips the placeholder digit that was just consumed.
                index++;
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Every format other than the four letter and Roman ones, including any unrecognized value, is
    /// rendered as plain decimal.
    /// </summary>
    private static string FormatCounter(int value, NumberFormatValues format)
    {
        if (format == NumberFormatValues.LowerLetter)
        {
            return ToAlpha(value, false);
        }

        if (format == NumberFormatValues.UpperLetter)
        {
            return ToAlpha(value, true);
        }

        if (format == NumberFormatValues.LowerRoman)
        {
            return ToRoman(value).ToLowerInvariant();
        }

        if (format == NumberFormatValues.UpperRoman)
        {
            return ToRoman(value);
        }

        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses bijective base 26, so 1 is a, 26 is z and 27 is aa. Tracing 27: decrementing gives 26,
    /// remainder 0 prepends a, and dividing leaves 1. Decrementing that gives 0, which prepends a
    /// again, giving "aa". Zero or negative values give an empty string.
    /// </summary>
    private static string ToAlpha(int value, bool upper)
    {
        if (value <= 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        while (value > 0)
        {
            value--;
            sb.Insert(0, (char)('a' + value % 26));
            value /= 26;
        }

        return upper ? sb.ToString().ToUpperInvariant() : sb.ToString();
    }

    /// <summary>
    /// Zero or negative values come back as decimal text.
    /// </summary>
    private static string ToRoman(int value)
    {
        if (value <= 0)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        (int V, string S)[] map =
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
            (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
            (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
        };

        var sb = new StringBuilder();
        // Greedy subtraction over descending values, with subtractive pairs included, builds the
        // numeral. For 1994 this takes 1000, 900, 90 and 4, giving MCMXCIV. Values above 3999
        // simply repeat M.
        foreach (var (v, s) in map)
        {
            while (value >= v)
            {
                sb.Append(s);
                value -= v;
            }
        }

        return sb.ToString();
    }
}
