using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace SolneTor.Core.Licensing.TrialWatermark;

/// <summary>
/// Excel banner watermark for unlicensed/trial XLSX output.
/// Inserts a prominent watermark banner row at the top of every worksheet
/// and sets a matching header/footer so print output is also watermarked.
/// </summary>
public static class XlsxTrialWatermark
{
    public const string WatermarkText = "SOLNETOR TRIAL -- UNLICENSED, EVALUATION COPY";

    // Minimum columns shown in the banner (at least enough to cover a typical sheet width).
    private const int MinimumBannerColumns = 6;

    public static byte[] Apply(byte[] xlsxBytes)
    {
        if (xlsxBytes is null)
        {
            throw new ArgumentNullException(nameof(xlsxBytes));
        }

        using var inputStream = new MemoryStream(xlsxBytes);
        using var workbook = new XLWorkbook(inputStream);

        // Each sheet, data or not, gets the banner row and the print header.
        foreach (var worksheet in workbook.Worksheets.ToList())
        {
            // Determine the used range width so the banner spans all content columns.
            var usedRange = worksheet.RangeUsed();
            // The banner spans at least 6 columns. Data ending in column J gives 10, and an empty
            // sheet gives 6.
            int bannerColumnSpan = Math.Max(
                usedRange is not null ? usedRange.LastColumn().ColumnNumber() : 1,
                MinimumBannerColumns);

            // Insert one blank row at the top to serve as the banner row.
            worksheet.Row(1).InsertRowsAbove(1);

            // Merge across the full banner width.
            worksheet.Range(1, 1, 1, bannerColumnSpan).Merge();

            // Write banner text and style it prominently.
            var bannerCell = worksheet.Cell(1, 1);
            // After the insert, row 1 is the new blank row and all existing content has moved down
            // one row, so formulas and references shift with it.
            bannerCell.Value = WatermarkText;

            bannerCell.Style.Font.Bold = true;
            bannerCell.Style.Font.FontSize = 14;
            bannerCell.Style.Font.FontColor = XLColor.FromArgb(255, 192, 0, 0);   // dark red
            bannerCell.Style.Fill.BackgroundColor = XLColor.FromArgb(255, 251, 225, 225); // light pink
            bannerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            bannerCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Set row height so banner appears clear above data.
            worksheet.Row(1).Height = 22;

            // Set worksheet header/footer so the watermark appears on every printed page.
            worksheet.PageSetup.Header.Center.AddText(WatermarkText);
        }

        using var outputStream = new MemoryStream();
        // Saved to a fresh stream; the caller's input array is not modified.
        workbook.SaveAs(outputStream);
        return outputStream.ToArray();
    }
}
