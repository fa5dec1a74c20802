/*
 * Lays out a WordprocessingML table for PDF output with PDFsharp and then draws it one row at a
 * time. Compute first fixes the column widths, because each cell's paragraph width depends on
 * them. It then lays out every cell's paragraphs, padding, borders and fill, sets each row's
 * height, and finally passes over the rows again to add the heights of vertically merged rows into
 * the cell at the top of each merge. DrawRow takes one row of the TableLayoutResult that Compute
 * returns, together with its column widths, and paints that row at a given origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;

namespace SolneTor.Core.Rendering.Internal;

internal static class TableLayout
{
    /// <summary>
    /// The cell's left and right padding falls back to this value when neither the cell nor the
    /// table sets a margin for that side; top and bottom padding fall back to 0 instead.
    /// </summary>
    private const double DefaultCellPaddingLeftRightPt = 5.4;
    /// <summary>
    /// ToSpec uses this width and the colour below when a border has no positive size or no
    /// six-character colour.
    /// </summary>
    private const double DefaultBorderWidthPt = 0.5;
    private const string DefaultBorderColor = "#000000";
    /// <summary>
    /// These two limits apply only when widths come from measured text: the maximum caps each
    /// measured string, and the minimum is enforced afterwards by ClampToMinimum.
    /// </summary>
    private const double MinContentAwareColumnWidthPt = 36.0;
    private const double MaxContentAwareColumnWidthPt = 260.0;

    public static TableLayoutResult Compute(
        Table table,
        double contentWidth,
        StyleContext styleContext,
        XGraphics gfx,
        FontCache fonts,
        RenderWarnings warnings)
    {
        var rows = table.Elements<TableRow>().ToList();
        var gridColumns = table.TableGrid?.Elements<GridColumn>().ToList() ?? new List<GridColumn>();
        // The column count is the larger of the grid's column count and the widest row's sum of
        // spans, and it is 1 when there are no rows; for example, three grid columns and a row
        // with spans 2 and 2 give 4.
        int colCount = Math.Max(gridColumns.Count, rows.Count == 0 ? 1 : rows.Max(r => RowColumnCount(r)));

        var columnWidths = ResolveColumnWidths(gridColumns, rows, colCount, contentWidth, gfx, fonts, styleContext.DocDefaults);

        // Table-style defaults (nearest wins).
        var tableStyleId = table.TableProperties?.GetFirstChild<TableStyle>()?.Val?.Value;
        // Only the last entry of the style chain is read, and its table borders and cell shading
        // serve as fallbacks.
        var styleChain = styleContext.Styles.TableChain(tableStyleId);
        var tableStyle = styleChain.Count > 0 ? styleChain[styleChain.Count - 1] : null;
        var styleBorders = tableStyle?.StyleTableProperties?.GetFirstChild<TableBorders>();
        string? styleFill = ResolveFill(tableStyle?.StyleTableCellProperties?.GetFirstChild<Shading>());

        // A table-level border set replaces the style's borders as a whole; the two are not merged
        // side by side.
        var instanceBorders = table.TableProperties?.TableBorders ?? styleBorders;
        var tableCellMarginDefault = table.TableProperties?.TableCellMarginDefault;

        // Lay out cells.
        var cellsByRow = new List<List<CellBuild>>();
        for (int r = 0; r < rows.Count; r++)
        {
            var rowCells = rows[r].Elements<TableCell>().ToList();
            var built = new List<CellBuild>();
            int colIndex = 0;
            foreach (var cell in rowCells)
            {
                if (colIndex >= colCount)
                {
                    break;
                }

                var tcPr = cell.TableCellProperties;
                // The span is at least 1 and is clipped to the columns that remain, so a span
                // never runs past the grid; for example, colCount 4, colIndex 3 and gridSpan 3
                // give a span of 1.
                int span = Math.Max(1, tcPr?.GetFirstChild<GridSpan>()?.Val?.Value ?? 1);
                span = Math.Min(span, colCount - colIndex);
                var vMerge = tcPr?.GetFirstChild<VerticalMerge>();
                // A vMerge with no value, or with the value continue, marks a continuation;
                // restart leaves the cell as an ordinary cell that can head a merge.
                bool isMergeContinuation = vMerge != null && (vMerge.Val == null || vMerge.Val.Value == MergedCellValues.Continue);

                var padding = ResolvePadding(tcPr?.TableCellMargin, tableCellMarginDefault);
                // The edge flags tell ResolveCellBorders whether each side lies on the table's
                // outer edge; a spanning cell's right edge is tested at its last column.
                var borders = ResolveCellBorders(tcPr?.TableCellBorders, instanceBorders, rowIndex: r, rowCount: rows.Count, colStart: colIndex, colEnd: colIndex + span - 1, colCount: colCount);
                string? fill = ResolveFill(tcPr?.Shading) ?? styleFill;

                // The text width is the span's width minus the left and right padding, floored at
                // 1pt; for example, two 50pt columns with 5.4pt padding on each side give 89.2pt.
                double spanWidth = Math.Max(1.0, SumWidths(columnWidths, colIndex, span) - padding.Left - padding.Right);
                var paragraphs = cell.Elements<Paragraph>().Select(p => LayoutCellParagraph(p, styleContext, spanWidth, gfx, fonts, warnings)).ToList();
                // This sum is stored as the content height, and TotalHeightPt adds the top and
                // bottom padding to it.
                double totalHeight = paragraphs.Sum(p => p.HeightPt);

                built.Add(new CellBuild(colIndex, span, isMergeContinuation, new TableCellLayout(
                    paragraphs, padding.Top, padding.Bottom, padding.Left, padding.Right, borders, fill, totalHeight, span, isMergeContinuation, null)));
                colIndex += span;
            }

            cellsByRow.Add(built);
        }

        // Compute row heights.
        var rowHeights = new double[rows.Count];
        for (int r = 0; r < rows.Count; r++)
        {
            // A row's height is the larger of its explicit height (0 when none is set) and its
            // tallest cell including padding; continuation cells count here too.
            double explicitHeight = ResolveExplicitRowHeight(rows[r].TableRowProperties);
            double contentHeight = cellsByRow[r].Count == 0 ? 0 : cellsByRow[r].Max(c => c.Layout.TotalHeightPt);
            rowHeights[r] = Math.Max(explicitHeight, contentHeight);
        }

        // Propagate merged-cell total height (sum of vertical-merge group) into the head cells so that
        // the renderer skips continuation cells and draws one tall cell.
        var verticalMergeHead = new Dictionary<int, (int rowIndex, int cellIndex)>();
        // The dictionary maps a starting grid column to the latest cell that began there and is
        // not a continuation. Every such cell becomes the head for its column, so a continuation
        // joins whichever cell last started at the same column.
        for (int r = 0; r < cellsByRow.Count; r++)
        {
            for (int ci = 0; ci < cellsByRow[r].Count; ci++)
            {
                var cv = cellsByRow[r][ci];
                if (cv.IsMergeContinuation && verticalMergeHead.TryGetValue(cv.ColIndex, out var headLoc))
                {
                    var (hr, hc) = headLoc;
                    var head = cellsByRow[hr][hc];
                    var headLayout = head.Layout;
                    // The first continuation starts from the head row's height, and later ones add
                    // to the running total; for example, rows of 20, 15 and 10pt give 35 and then
                    // 45.
                    double combined = (headLayout.MergedHeightPt ?? rowHeights[hr]) + rowHeights[r];
                    // Both the layout and CellBuild are records, so the updated head is rebuilt
                    // with `with` and written back into its slot in the list.
                    cellsByRow[hr][hc] = head with { Layout = headLayout with { MergedHeightPt = combined } };
                }
                else
                {
                    // A continuation with no earlier head in its column, such as one in the first
                    // row, becomes an ordinary cell and then heads that column itself.
                    if (cv.IsMergeContinuation)
                    {
                        // No preceding head — treat as a standalone cell.
                        var loosened = cv with { IsMergeContinuation = false, Layout = cv.Layout with { IsMergeContinuation = false } };
                        cellsByRow[r][ci] = loosened;
                        cv = loosened;
                    }

                    verticalMergeHead[cv.ColIndex] = (r, ci);
                }
            }
        }

        var tableRowLayouts = new List<TableRowLayout>(rows.Count);
        for (int r = 0; r < rows.Count; r++)
        {
            // Each row keeps its own height; a merged head carries its taller height separately in
            // MergedHeightPt.
            tableRowLayouts.Add(new TableRowLayout(cellsByRow[r].Select(c => c.Layout).ToList(), rowHeights[r]));
        }

        return new TableLayoutResult(columnWidths, tableRowLayouts);
    }

    public static void DrawRow(
        XGraphics gfx,
        TableRowLayout row,
        IReadOnlyList<double> columnWidths,
        double left,
        double topY,
        FontCache fonts)
    {
        // x moves on by every cell's width, continuation cells included, so the cells after a
        // merge stay in their grid columns.
        double x = left;
        for (int c = 0; c < row.Cells.Count; c++)
        {
            var cell = row.Cells[c];
            // The start column is the sum of the preceding cells' spans, which matches how Compute
            // places cells contiguously from column 0.
            double cellWidth = SumWidths(columnWidths, ColIndexOf(row, c), cell.ColumnSpan);
            if (cell.IsMergeContinuation)
            {
                // The head cell drew a tall box and the paragraphs already; continuation is only reserved space.
                x += cellWidth;
                continue;
            }

            // A merge head is drawn at its combined height, so its box extends down over the rows
            // that follow it.
            double cellHeight = cell.MergedHeightPt ?? row.HeightPt;
            var rect = new XRect(x, topY, cellWidth, cellHeight);
            // The fill is painted first so that text and borders land on top of it.
            if (!string.IsNullOrEmpty(cell.FillHex))
            {
                gfx.DrawRectangle(new XSolidBrush(ParagraphLayout.ColorFromHex(cell.FillHex!)), rect);
            }

            double innerX = x + cell.PaddingLeft;
            double innerY = topY + cell.PaddingTop;
            foreach (var paragraph in cell.Paragraphs)
            {
                ParagraphLayout.Draw(gfx, paragraph, innerX, innerY, cellWidth - cell.PaddingLeft - cell.PaddingRight, fonts);
                innerY += paragraph.HeightPt;
            }

            // Borders are drawn last, along the rectangle's edges; neighbouring cells each draw
            // the edge they share.
            DrawCellBorders(gfx, cell.Borders, rect);
            x += cellWidth;
        }
    }

    private static int ColIndexOf(TableRowLayout row, int cellIndex)
    {
        int col = 0;
        for (int i = 0; i < cellIndex; i++)
        {
            col += row.Cells[i].ColumnSpan;
        }

        return col;
    }

    /// <summary>
    /// The loop stops at the end of the width list, so a span that runs past it adds only the
    /// columns that exist, and a span of 0 gives 0.
    /// </summary>
    private static double SumWidths(IReadOnlyList<double> columnWidths, int startCol, int span)
    {
        double total = 0;
        for (int i = startCol; i < startCol + span && i < columnWidths.Count; i++)
        {
            total += columnWidths[i];
        }

        return total;
    }

    /// <summary>
    /// Spans are summed without any limit here, because this result is what sets the column count.
    /// </summary>
    private static int RowColumnCount(TableRow row)
    {
        return row.Elements<TableCell>().Sum(c => Math.Max(1, c.TableCellProperties?.GetFirstChild<GridSpan>()?.Val?.Value ?? 1));
    }

    private static LaidOutParagraph LayoutCellParagraph(
        Paragraph paragraph,
        StyleContext styleContext,
        double cellWidth,
        XGraphics gfx,
        FontCache fonts,
        RenderWarnings warnings)
    {
        var (pStyle, defaultRun) = styleContext.ResolveParagraph(paragraph);
        var segments = InlineContentBuilder.BuildSegments(paragraph, defaultRun, styleContext, warnings);
        // More than one segment means a break or tab split the paragraph; the segments are
        // flattened into a single run list below.
        if (segments.Count > 1)
        {
            warnings.AddOnce("Break or tab inside a table cell is collapsed to a single space (page breaks in tables are not supported yet).");
        }

        if (pStyle.Numbering != null)
        {
            warnings.AddOnce("List bullets and auto-numbers inside table cells are currently rendered without their bullet/number prefix.");
        }

        var combined = segments.SelectMany(s => s).ToList();
        return ParagraphLayout.Compute(combined, pStyle, cellWidth, gfx, fonts, null);
    }

    /// <summary>
    /// Widths come from the first source that works, in this order: the table grid, the first row's
    /// fixed cell widths, and finally measured text. The grid and cell-width results are scaled so
    /// that they add up to contentWidth.
    /// </summary>
    private static IReadOnlyList<double> ResolveColumnWidths(
        List<GridColumn> gridColumns,
        List<TableRow> rows,
        int colCount,
        double contentWidth,
        XGraphics gfx,
        FontCache fonts,
        DocDefaults docDefaults)
    {
        if (colCount <= 0)
        {
            return Array.Empty<double>();
        }

        var gridWidth = gridColumns.Select(c =>
        {
            string? raw = c.Width?.Value;
            // A missing or non-numeric grid width counts as 0, and the list is then padded with
            // zeros up to colCount.
            return raw != null && double.TryParse(raw, out double w) ? w : 0;
        }).ToList();
        while (gridWidth.Count < colCount)
        {
            gridWidth.Add(0);
        }

        double totalGrid = gridWidth.Sum();
        if (totalGrid > 0)
        {
            // For example, grid widths of 2000 and 4000 twips are 100pt and 200pt; with a
            // contentWidth of 450pt the scale is 1.5, giving 150pt and 300pt. A column with a zero
            // grid width stays 0.
            double scale = contentWidth / Units.TwipsToPoints(totalGrid);
            return gridWidth.Select(t => Units.TwipsToPoints(t) * scale).ToArray();
        }

        // No tblGrid — try per-cell w:tcW widths from the first row (most generators include them).
        var fromCellWidths = TryReadTcWWidths(rows, colCount);
        if (fromCellWidths != null)
        {
            double total = fromCellWidths.Sum();
            // The sum is positive here because TryReadTcWWidths returns null unless every width is
            // above 0.
            double scale = contentWidth / total;
            return fromCellWidths.Select(w => w * scale).ToArray();
        }

        var measured = MeasureContentWidths(rows, colCount, gfx, fonts, docDefaults);
        double totalMeasured = measured.Sum();
        if (totalMeasured <= 0)
        {
            return Enumerable.Repeat(contentWidth / colCount, colCount).ToArray();
        }

        // Each measured width takes its share of contentWidth; for example, measurements of 72 and
        // 216 with a contentWidth of 400 give 100 and 300.
        var proportional = measured.Select(m => contentWidth * (m / totalMeasured)).ToArray();
        return ClampToMinimum(proportional, MinContentAwareColumnWidthPt);
    }

    /// <summary>
    /// Only the first row is read, and only widths given in dxa. A spanning cell's width is split
    /// evenly over its columns. Null is returned if any column is left at 0, for example through a
    /// percentage or auto width or too few cells.
    /// </summary>
    private static double[]? TryReadTcWWidths(List<TableRow> rows, int colCount)
    {
        if (rows.Count == 0)
        {
            return null;
        }

        var widths = new double[colCount];
        int col = 0;
        foreach (var cell in rows[0].Elements<TableCell>())
        {
            int span = Math.Max(1, cell.TableCellProperties?.GetFirstChild<GridSpan>()?.Val?.Value ?? 1);
            var tcw = cell.TableCellProperties?.TableCellWidth;
            // A cell whose span would run past colCount ends the scan, which leaves the remaining
            // columns at 0.
            if (col + span > colCount)
            {
                break;
            }

            if (tcw?.Type?.Value == TableWidthUnitValues.Dxa && tcw.Width?.Value is { } raw && double.TryParse(raw, out double twips) && twips > 0)
            {
                double each = Units.TwipsToPoints(twips) / span;
                for (int k = 0; k < span; k++)
                {
                    widths[col + k] = each;
                }
            }

            col += span;
        }

        return widths.All(w => w > 0) ? widths : null;
    }

    /// <summary>
    /// Only single-span cells are measured. Each cell's whole InnerText is measured as one line in
    /// the document's default run font, plus 10.8pt (twice the default side padding), capped at the
    /// maximum. The widest cell in a column wins, and a column with no text gets 72pt.
    /// </summary>
    private static double[] MeasureContentWidths(List<TableRow> rows, int colCount, XGraphics gfx, FontCache fonts, DocDefaults docDefaults)
    {
        var measured = new double[colCount];
        var baseFont = fonts.Get(docDefaults.Run);
        foreach (var row in rows)
        {
            int col = 0;
            foreach (var cell in row.Elements<TableCell>())
            {
                int span = Math.Max(1, cell.TableCellProperties?.GetFirstChild<GridSpan>()?.Val?.Value ?? 1);
                if (span == 1 && col < colCount)
                {
                    string text = cell.InnerText;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        double w = Math.Min(gfx.MeasureString(text, baseFont).Width + 10.8, MaxContentAwareColumnWidthPt);
                        if (w > measured[col])
                        {
                            measured[col] = w;
                        }
                    }
                }

                col += span;
            }
        }

        for (int i = 0; i < colCount; i++)
        {
            if (measured[i] <= 0)
            {
                measured[i] = 72;
            }
        }

        return measured;
    }

    /// <summary>
    /// Each pass raises every column below the minimum up to it, then takes the shortfall from the
    /// other columns in proportion to their surplus, so the total stays the same. For example, [20,
    /// 100, 300] with a minimum of 36 gives [36, 96.88, 287.12]. A pass repeats if that deduction
    /// pushes another column below the minimum, for at most as many passes as there are columns.
    /// </summary>
    private static double[] ClampToMinimum(double[] proportional, double minWidth)
    {
        var result = (double[])proportional.Clone();
        for (int pass = 0; pass < result.Length; pass++)
        {
            double deficit = 0;
            var deductible = new List<int>();
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] < minWidth)
                {
                    deficit += minWidth - result[i];
                    result[i] = minWidth;
                }
                else
                {
                    deductible.Add(i);
                }
            }

            if (deficit <= 0.01 || deductible.Count == 0)
            {
                break;
            }

            double available = deductible.Sum(i => result[i] - minWidth);
            if (available <= 0)
            {
                break;
            }

            foreach (int i in deductible)
            {
                double share = (result[i] - minWidth) / available;
                result[i] -= deficit * share;
            }
        }

        return result;
    }

    /// <summary>
    /// Each side is taken from the cell's own margin if set, otherwise from the table's default
    /// margin, otherwise from the engine default. The lambdas use `?.` because either source may be
    /// null even though it is passed with `!`.
    /// </summary>
    private static (double Top, double Bottom, double Left, double Right) ResolvePadding(TableCellMargin? cellMargin, TableCellMarginDefault? tableDefault)
    {
        double Read(Func<TableCellMargin, OpenXmlElement?> cellSide, Func<TableCellMarginDefault, OpenXmlElement?> tableSide, double engineDefault)
        {
            if (ReadWidthTwips(cellSide(cellMargin!)) is { } c)
            {
                return Units.TwipsToPoints(c);
            }

            if (ReadWidthTwips(tableSide(tableDefault!)) is { } t)
            {
                return Units.TwipsToPoints(t);
            }

            return engineDefault;
        }

        double top = Read(m => m?.TopMargin, t => t?.TopMargin, 0);
        double bottom = Read(m => m?.BottomMargin, t => t?.BottomMargin, 0);
        double left = Read(m => m?.LeftMargin, t => t?.TableCellLeftMargin, DefaultCellPaddingLeftRightPt);
        double right = Read(m => m?.RightMargin, t => t?.TableCellRightMargin, DefaultCellPaddingLeftRightPt);
        return (top, bottom, left, right);
    }

    /// <summary>
    /// The first attribute whose local name is "w" is parsed whatever its width type. If there is
    /// none, the default attribute's null value fails TryParse, and the method returns null.
    /// </summary>
    private static double? ReadWidthTwips(OpenXmlElement? element)
    {
        if (element is null)
        {
            return null;
        }

        var attr = element.GetAttributes().FirstOrDefault(a => a.LocalName == "w");
        return double.TryParse(attr.Value, out double v) ? v : null;
    }

    private static CellBorders ResolveCellBorders(
        TableCellBorders? cellBorders,
        TableBorders? tableBorders,
        int rowIndex,
        int rowCount,
        int colStart,
        int colEnd,
        int colCount)
    {
        var top = ResolveBorderSide(cellBorders?.TopBorder, rowIndex == 0, tableBorders?.TopBorder, tableBorders?.InsideHorizontalBorder);
        var bottom = ResolveBorderSide(cellBorders?.BottomBorder, rowIndex == rowCount - 1, tableBorders?.BottomBorder, tableBorders?.InsideHorizontalBorder);
        var left = ResolveBorderSide(cellBorders?.LeftBorder, colStart == 0, tableBorders?.LeftBorder, tableBorders?.InsideVerticalBorder);
        var right = ResolveBorderSide(cellBorders?.RightBorder, colEnd == colCount - 1, tableBorders?.RightBorder, tableBorders?.InsideVerticalBorder);
        return new CellBorders(top, bottom, left, right);
    }

    /// <summary>
    /// A border set on the cell wins; otherwise the table's outer border applies on an edge and its
    /// inside border applies elsewhere. A cell side set to nil or none becomes null here, so it
    /// also falls back to the table's border.
    /// </summary>
    internal static CellBorderSpec? ResolveBorderSide(
        BorderType? cellSide,
        bool isTableEdge,
        BorderType? outerSide,
        BorderType? insideSide)
    {
        var spec = ToSpec(cellSide);
        if (spec is null)
        {
            spec = ToSpec(isTableEdge ? outerSide : insideSide);
        }

        return spec;
    }

    private static CellBorderSpec? ToSpec(BorderType? border)
    {
        if (border?.Val?.Value is not BorderValues val)
        {
            return null;
        }

        if (val == BorderValues.Nil || val == BorderValues.None)
        {
            return null;
        }

        // Border sizes in OOXML are in eighths of a point. Default to 4 eighths = 0.5pt when unspecified.
        var eighthPoints = border.Size?.Value;
        // Sizes are in eighths of a point, so a size of 12 gives 1.5pt, and a zero or missing size
        // gives the 0.5pt default.
        double widthPt = (eighthPoints is { } ep && ep > 0) ? Units.EighthPointsToPoints(ep) : DefaultBorderWidthPt;
        // The colour is kept only when it is exactly six characters long; anything else draws in
        // the default colour.
        string colorHex = border.Color?.Value is { } raw && raw.Length == 6 && !string.Equals(raw, "auto", StringComparison.OrdinalIgnoreCase)
            ? "#" + raw
            : DefaultBorderColor;
        return new CellBorderSpec(widthPt, colorHex);
    }

    /// <summary>
    /// Returns the fill with a leading '#', or null when it is empty, auto or not six characters
    /// long, so that the caller can fall back to the style's shading.
    /// </summary>
    private static string? ResolveFill(Shading? shading)
    {
        var fill = shading?.Fill?.Value;
        if (string.IsNullOrEmpty(fill) || string.Equals(fill, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (fill.Length != 6)
        {
            return null;
        }

        return "#" + fill;
    }

    /// <summary>
    /// Only the first height element is read. With none, the height is 0, so the content alone sets
    /// the row height.
    /// </summary>
    private static double ResolveExplicitRowHeight(TableRowProperties? rowProperties)
    {
        var height = rowProperties?.Elements<TableRowHeight>().FirstOrDefault();
        if (height?.Val?.Value is { } twips)
        {
            return Units.TwipsToPoints(twips);
        }

        return 0;
    }

    /// <summary>
    /// Each side gets its own pen and is drawn only when its spec is not null; each line is centred
    /// on the rectangle's edge.
    /// </summary>
    private static void DrawCellBorders(XGraphics gfx, CellBorders borders, XRect rect)
    {
        void Line(CellBorderSpec? spec, XPoint from, XPoint to)
        {
            if (spec is null)
            {
                return;
            }

            var pen = new XPen(ParagraphLayout.ColorFromHex(spec.ColorHex), spec.WidthPt);
            gfx.DrawLine(pen, from, to);
        }

        Line(borders.Top, new XPoint(rect.Left, rect.Top), new XPoint(rect.Right, rect.Top));
        Line(borders.Bottom, new XPoint(rect.Left, rect.Bottom), new XPoint(rect.Right, rect.Bottom));
        Line(borders.Left, new XPoint(rect.Left, rect.Top), new XPoint(rect.Left, rect.Bottom));
        Line(borders.Right, new XPoint(rect.Right, rect.Top), new XPoint(rect.Right, rect.Bottom));
    }

    /// <summary>
    /// Pairs each cell's layout with its start column, span and continuation flag, which the
    /// vertical-merge pass needs to match continuations with their heads.
    /// </summary>
    private readonly record struct CellBuild(int ColIndex, int Span, bool IsMergeContinuation, TableCellLayout Layout);
}
