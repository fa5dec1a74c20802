using System.Collections.Generic;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// One wrapped line: its segments left to right, the width they take, the width the line was
/// wrapped to (alignment places the difference) and the line height, all in points.
/// </summary>
internal sealed record TextLine(
    IReadOnlyList<LineSegment> Segments,
    double ContentWidth,
    double AvailableWidthPt,
    double HeightPt);

/// <summary>
/// A measured piece of a line; X is its offset from the line start. Tab segments have empty text.
/// </summary>
internal sealed record LineSegment(RunStyle Style, string Text, double X, double Width);
