using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Xlsx.Internal;

/// <summary>
/// Detects and expands a <c>{{#xlsx.rows}}</c> block. The template row is the single data row under
/// the range, and column headers above it stay. The row is stretched into one row per array item by
/// inserting below it, not by overwriting. Each cell in the block is re-rendered against its own item.
/// Formulas elsewhere on the sheet with a range that ends at the template row are then widened so they
/// end at the block's last row.
/// </summary>
internal static class XlsxRowsRenderer
{
    // A1-like range references inside a formula, quoted sheet prefix optional. Only ranges whose END
    // row is the template row are stretched to the end of the block; any other range is left alone.
    private static readonly Regex RangePattern = new(
        @"(?<sheet>'[^']+'!|[A-Za-z0-9_.]+!)?(\$?)(?<c1>[A-Z]+)(\$?)(?<r1>\d+):(\$?)(?<c2>[A-Z]+)(\$?)(?<r2>\d+)",
        RegexOptions.Compiled);

    // The template cell's shape, captured before any item is written. A formula is kept in R1C1 form
    // so it can be copied to every further row; the template row keeps its own formula.
    private readonly record struct TemplateCell(bool HasFormula, string? FormulaR1C1, string? RawText, IXLStyle Style);

    /// <summary>
    /// Expands the rows-block and returns the cells it filled.
    /// </summary>
    public static HashSet<(string Sheet, int Row, int Col)> Render(XLWorkbook workbook, JsonElement data, TemplateContext context)
    {
        // Collects (sheet, row, column) for every cell this block fills, so the caller can tell
        // which cells were already rendered.
        var consumed = new HashSet<(string, int, int)>();

        var range = XlsxRowsRangeResolver.TryResolve(workbook);
        var hasRowsTarget = data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty(XlsxRowsRangeResolver.RowsKey, out _);

        // With no block, nothing on the workbook is changed and an empty set is returned.
        if (range is null)
        {
            // `xlsx.rows` without a block to expand is the mistake to surface, not to sweep up as an
            // empty array.
            if (hasRowsTarget)
                throw new SolneTorException(
                    ErrorCodes.XlsxRowsRangeMissing,
                    "The data provides 'xlsx.rows', but the template has no {{#xlsx.rows}} block to expand it into.");
            return consumed;
        }

        // The block's first cell gives the template row, and its first and last cells give the
        // column span; only those columns are copied per item.
        var sheet = range.Worksheet;
        var firstCell = range.FirstCell();
        var lastCell = range.LastCell();
        var templateRow = firstCell.Address.RowNumber;
        var firstCol = firstCell.Address.ColumnNumber;
        var lastCol = lastCell.Address.ColumnNumber;

        // Read every cell's shape BEFORE any row is inserted.
        var template = new TemplateCell[lastCol - firstCol + 1];
        // Shapes must be read before rows are inserted, because the writes below replace the
        // template row's text and style with the first item's output.
        for (var c = firstCol; c <= lastCol; c++)
        {
            var cell = sheet.Cell(templateRow, c);
            template[c - firstCol] = new TemplateCell(
                cell.HasFormula,
                cell.HasFormula ? cell.FormulaR1C1 : null,
                cell.HasFormula ? null : cell.GetString(),
                cell.Style);
        }

        // Inserted rows may not keep the template's height, so it is saved here and applied to
        // every row afterwards.
        var originalHeight = sheet.Row(templateRow).Height;

        // A missing path comes back as null and counts as zero items; anything that is not an
        // array fails in ResolveItems.
        var items = ResolveItems(PathExpression.Resolve(data, XlsxRowsRangeResolver.RowsKey, context.OnMissingBlank));

        if (items.Count == 0)
        {
            // No rows: the band disappears rather than going out as one empty materialised row.
            sheet.Row(templateRow).Delete();
        }
        else
        {
            // One item needs no insertion, because the template row itself becomes the first row.
            // For example, 4 items insert 3 rows below it.
            if (items.Count > 1)
                sheet.Row(templateRow).InsertRowsBelow(items.Count - 1);

            for (var i = 0; i < items.Count; i++)
            {
                // Row i lands at templateRow + i. With the template at row 5 and 3 items, the rows
                // are 5, 6 and 7.
                var row = templateRow + i;

                for (var c = firstCol; c <= lastCol; c++)
                {
                    var shape = template[c - firstCol];
                    var cell = sheet.Cell(row, c);

                    // Every row takes the template cell's style.
                    cell.Style = shape.Style;

                    if (shape.HasFormula)
                    {
                        // The template row (i=0) keeps its own formula; every other row gets the
                        // template's formula in R1C1 form, which is relative to its own row.
                        if (i > 0)
                            cell.FormulaR1C1 = shape.FormulaR1C1;
                    }
                    else
                    {
                        // A blank template cell is still rendered, as an empty string, so every
                        // cell in the block is handled the same way.
                        XlsxCellRenderer.RenderInto(cell, shape.RawText ?? string.Empty, items[i], context);
                    }

                    // Formula cells count as filled too, even when row 0 keeps its formula
                    // unchanged.
                    consumed.Add((sheet.Name, row, c));
                }

                sheet.Row(row).Height = originalHeight;
            }

            // Totals and subtotals placed outside the block aggregate over the range they name,
            // whose end must therefore be widened to the block's last row.
            WidenAggregatesOverTheBlock(sheet, templateRow, items.Count);
        }

        // Once expanded, the `xlsx.rows` block marker is removed from the workbook.
        XlsxRowsRangeResolver.Remove(workbook);

        return consumed;
    }

    /// <summary>
    /// Stretches every range in a formula outside the block whose END row is the template row, and
    /// whose start is not below it, so that it ends at the block's last row. Formulas inside the block
    /// and ranges ending anywhere else are left exactly as written.
    /// </summary>
    private static void WidenAggregatesOverTheBlock(IXLWorksheet worksheet, int templateRow, int itemCount)
    {
        // With zero or one item the block ends at the template row, so no range needs widening.
        if (itemCount <= 1) return;

        // For example, a template at row 5 with 3 items ends the block at row 7.
        var lastBlockRow = templateRow + itemCount - 1;

        // The cells are copied to a list first, so that setting formulas does not change the
        // collection while it is being enumerated.
        foreach (var cell in worksheet.CellsUsed(XLCellsUsedOptions.Contents).ToList())
        {
            // Skip the block itself.
            if (!cell.HasFormula || (cell.Address.RowNumber >= templateRow && cell.Address.RowNumber <= lastBlockRow))
                continue;

            var formula = cell.FormulaA1;
            var widened = RangePattern.Replace(formula, match =>
            {
                var endRow = int.Parse(match.Groups["r2"].Value, CultureInfo.InvariantCulture);

                // Only a range ending at the template row and starting at or above it is widened.
                if (endRow != templateRow) return match.Value;
                var startRow = int.Parse(match.Groups["r1"].Value, CultureInfo.InvariantCulture);
                if (startRow > templateRow) return match.Value;

                return match.Value.Substring(0, match.Groups["r2"].Index - match.Index)
                    + lastBlockRow.ToString(CultureInfo.InvariantCulture);
            });

            // Only changed formulas are written back, which leaves untouched cells exactly as they
            // were.
            if (!string.Equals(widened, formula, StringComparison.Ordinal))
                cell.FormulaA1 = widened;
        }
    }

    /// <summary>
    /// Null means the path resolved to nothing, which gives an empty block rather than an error.
    /// </summary>
    private static List<JsonElement> ResolveItems(JsonElement? resolved)
    {
        if (resolved is null) return new List<JsonElement>();
        if (resolved.Value.ValueKind != JsonValueKind.Array)
            throw new SolneTorException(
                ErrorCodes.TemplateEachTargetNotArray,
                $"'{XlsxRowsRangeResolver.RowsKey}' must be an array of row objects, got {resolved.Value.ValueKind}.");

        return resolved.Value.EnumerateArray().ToList();
    }
}
