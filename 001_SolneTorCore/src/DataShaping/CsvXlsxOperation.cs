/*
 * Converts between CSV text and a single XLSX worksheet using ClosedXML, with CsvCore doing the
 * CSV parsing and writing. CsvToXlsx puts each parsed field into its own cell. XlsxToCsv reads one
 * worksheet's used range back into rows of formatted strings. Both directions replace missing
 * option objects with defaults.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using SolneTor.Core.DataShaping.Internal;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DataShaping
{
    public static class CsvXlsxOperation
    {
        public static CsvToXlsxResult CsvToXlsx(string csv, CsvOptions csvOptions, CsvXlsxOptions xlsxOptions = null)
        {
            if (csvOptions == null)
                csvOptions = new CsvOptions(',', '"', true);
            if (xlsxOptions == null)
                xlsxOptions = new CsvXlsxOptions(null);

            var rows = CsvCore.Parse(csv, csvOptions.Delimiter, csvOptions.Quote);

            using (var workbook = new XLWorkbook())
            {
                var sheetName = string.IsNullOrEmpty(xlsxOptions.SheetName) ? "Sheet1" : xlsxOptions.SheetName;
                var worksheet = workbook.Worksheets.Add(sheetName);

                // Ragged rows stay ragged: each row fills only as many cells as it has fields,
                // starting at column A.
                for (var i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    for (var j = 0; j < row.Count; j++)
                        worksheet.Cell(i + 1, j + 1).SetValue(row[j]);
                }

                using (var memoryStream = new MemoryStream())
                {
                    workbook.SaveAs(memoryStream);
                    return new CsvToXlsxResult(memoryStream.ToArray());
                }
            }
        }

        public static XlsxToCsvResult XlsxToCsv(FileInput input, CsvOptions csvOptions, CsvXlsxOptions xlsxOptions = null)
        {
            if (input == null)
                throw new SolneTorException(ErrorCodes.InvalidInput, "FileInput is required for XLSX extraction.");
            if (csvOptions == null)
                csvOptions = new CsvOptions(',', '"', true);
            if (xlsxOptions == null)
                xlsxOptions = new CsvXlsxOptions(null);

            using (var stream = new MemoryStream(input.Content))
            using (var workbook = new XLWorkbook(stream))
            {
                IXLWorksheet worksheet;
                var sheetName = xlsxOptions.SheetName;
                if (string.IsNullOrEmpty(sheetName))
                {
                    // With no sheet name, the first worksheet in the workbook is read.
                    worksheet = workbook.Worksheets.First();
                }
                else if (!workbook.Worksheets.TryGetWorksheet(sheetName, out worksheet))
                {
                    throw new SolneTorException(ErrorCodes.DataXlsxSheetNotFound, "Worksheet \"" + sheetName + "\" does not exist in the workbook.");
                }

                // RangeUsed is null for a sheet with no used cells, which yields an empty CSV
                // string.
                var range = worksheet.RangeUsed();
                var rows = new List<IReadOnlyList<string>>();
                if (range != null)
                {
                    foreach (var row in range.Rows())
                    {
                        var values = new List<string>();
                        // Cells are counted from the used range's first column, so columns left of
                        // it are dropped and every row gets the same width. A used range of B2:D4
                        // gives three rows of three fields, with blank cells as empty strings.
                        foreach (var cell in row.Cells(1, range.ColumnCount()))
                            values.Add(cell.GetFormattedString((CultureInfo)null));
                        rows.Add(values);
                    }
                }

                // CsvCore.Write ends every row, the last one included, with CRLF.
                return new XlsxToCsvResult(CsvCore.Write(rows, csvOptions.Delimiter, csvOptions.Quote));
            }
        }
    }
}
