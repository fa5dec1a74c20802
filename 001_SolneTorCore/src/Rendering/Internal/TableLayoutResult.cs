namespace SolneTor.Core.Rendering.Internal;

using System.Collections.Generic;
using System.Linq;
using SolneTor.Core.Rendering;

/// <summary>Pure-geometry outcome of laying out a DocxTable.</summary>
internal sealed record TableLayoutResult(
    IReadOnlyList<double> ColumnWidthsPt,
    IReadOnlyList<TableRowLayout> Rows
)
{
    /// <summary>
    /// Recomputed on each access from the grid columns; an empty ColumnWidthsPt gives 0.
    /// </summary>
    public double TotalWidthPt => ColumnWidthsPt.Sum();
}

internal sealed record TableRowLayout(
    IReadOnlyList<TableCellLayout> Cells,
    double HeightPt
);

internal sealed record TableCellLayout(
    IReadOnlyList<LaidOutParagraph> Paragraphs,
    double PaddingTop,
    double PaddingBottom,
    double PaddingLeft,
    double PaddingRight,
    CellBorders Borders,
    string? FillHex, // uppercase 6-hex without '#', e.g. "D9E1F2"; null → no shading
    double ContentHeightPt, // vertical space allocated for paragraphs only — does NOT include padding
    int ColumnSpan, // ≥1; >1 means this cell spans several grid columns
    bool IsMergeContinuation, // true for cells consumed by a vertical merge
    double? MergedHeightPt // height of a vertically merged cell; null otherwise
)
{
    /// <summary>
    /// Padding is added here because ContentHeightPt excludes it, so 4 + 20 + 4 gives 28.
    /// MergedHeightPt plays no part in this sum.
    /// </summary>
    public double TotalHeightPt => PaddingTop + ContentHeightPt + PaddingBottom;
}

internal sealed record CellBorders(
    CellBorderSpec Top,
    CellBorderSpec Bottom,
    CellBorderSpec Left,
    CellBorderSpec Right
);
