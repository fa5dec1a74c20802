/*
 * Holds immutable paragraph formatting, with spacing and indents in points and an optional
 * list-numbering reference, plus a shared left-aligned default.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Rendering.Internal;

internal sealed record ParagraphStyle(
    JustificationValues Alignment,
    double SpacingBeforePt,
    double SpacingAfterPt,
    LineSpacingMode LineMode,
    double LineValue,
    bool PageBreakBefore,
    bool KeepWithNext = false,
    double IndentLeftPt = 0,
    double IndentRightPt = 0,
    double FirstLineIndentPt = 0,
    NumberingRef? Numbering = null)
{
    /// <summary>
    /// The default has zero spacing, auto line spacing of 1.0 and no page break, and takes no
    /// indents or numbering from the optional parameters.
    /// </summary>
    public static readonly ParagraphStyle Default = new ParagraphStyle(
        JustificationValues.Left, 0, 0, LineSpacingMode.Auto, 1.0, false);
}

internal sealed record NumberingRef(int NumId, int Ilvl); // item of a bulleted or numbered list
