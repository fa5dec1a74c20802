using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;
using SolneTor.Core.Envelope;
using SolneTor.Core.Files;
using SolneTor.Core.Templating;
using SolneTor.Core.Templating.Internal;
using SolneTor.Core.Xlsx.Internal;

namespace SolneTor.Core.Xlsx
{
    /// <summary>
    /// Fills an <c>.xlsx</c> template with data, using the <c>template.xlsx</c> contract - reusing the
    /// same <c>{{...}}</c> syntax and formatter grammar as DOCX completion.
    /// </summary>
    /// <remarks>
    /// Row repetition is rendered first by <see cref="XlsxRowsRenderer" />; every remaining plain
    /// cell of every worksheet is rendered afterwards. Formula cells are never text-rendered.
    /// </remarks>
    public static class TemplateXlsxOperation
    {
        /// <summary>
        /// Fills an <c>.xlsx</c> template with <paramref name="data" />, using the <c>template.xlsx</c>
        /// contract.
        /// </summary>
        /// <param name="input">The <c>.xlsx</c> template and its container-check metadata.</param>
        /// <param name="data">
        /// The binding values. Must be a JSON object; its names are the <c>{{placeholder}}</c> names.
        /// </param>
        /// <param name="options">
        /// Resolution options: culture for number/date formatting and the default missing-value
        /// behavior (shared with DOCX through <see cref="TemplateDocxOptions" />). Null means a fresh
        /// <see cref="TemplateXlsxOptions" /> with no culture and <c>blank</c>.
        /// </param>
        /// <exception cref="SolneTorException">
        /// Thrown when <paramref name="input" /> is null, when its container is not an xlsx workbook,
        /// when <paramref name="data" /> is not an object, or when the <c>rows</c> range is malformed.
        /// </exception>
        public static TemplateXlsxResult Execute(FileInput input, JsonElement data, TemplateXlsxOptions options = null)
        {
            // Both arguments are validated before any bytes are parsed, so bad arguments fail fast
            // with InvalidInput.
            if (input == null)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, SolneTorMessages.TemplateInputRequired);
            }

            if (data.ValueKind != JsonValueKind.Object)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, SolneTorMessages.TemplateXlsxDataNotObject);
            }

            // The container is checked before ClosedXML opens the bytes, so a non-xlsx file is
            // reported through the signature check rather than as a parse failure.
            FileSignature.RequireOoxml(input.Content, input.FileName, SolneTorOoxmlTypes.XlsxTemplateType);

            if (options == null)
            {
                // The defaults are no culture and the Blank missing-value policy.
                options = new TemplateXlsxOptions(null, OnMissingPolicy.Blank, null, null);
            }

            // Only culture and the missing-value policy carry over into the shared DOCX context.
            // The remaining DOCX settings are passed as null.
            TemplateContext context = new TemplateContext(new TemplateDocxOptions(options.Culture, options.OnMissing, null, null, null), null);
            using (MemoryStream templateStream = new MemoryStream(input.Content))
            using (XLWorkbook workbook = new XLWorkbook(templateStream))
            {
                // Rows first, then every remaining plain cell across every worksheet.
                HashSet<(string Sheet, int Row, int Column)> renderedDuringRows = XlsxRowsRenderer.Render(workbook, data, context);
                // The plain pass skips every (sheet, row, column) that row rendering already
                // wrote. Without that, a rendered value that itself contains `{{` would be
                // expanded a second time.
                RenderPlainCells(workbook, data, context, renderedDuringRows);

                using (MemoryStream resultStream = new MemoryStream())
                {
                    // ToArray copies the whole buffer regardless of stream position, so no rewind
                    // is needed after saving.
                    workbook.SaveAs(resultStream);
                    return new TemplateXlsxResult(resultStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Renders every non-formula cell that <see cref="XlsxRowsRenderer" /> did not already own,
        /// across every worksheet - reusing the same <c>{{path}}</c>/<c>{{path:format}}</c>
        /// grammar and <see cref="OnMissingPolicy" /> policy as DOCX.
        /// </summary>
        private static void RenderPlainCells(
            XLWorkbook workbook,
            JsonElement data,
            TemplateContext context,
            HashSet<(string Sheet, int Row, int Column)> skip)
        {
            foreach (IXLWorksheet worksheet in workbook.Worksheets)
            {
                // RangeUsed returns null for a sheet with no content.
                IXLRange used = worksheet.RangeUsed();
                if (used == null)
                {
                    continue; // An empty worksheet has nothing to render.
                }

                // CellsUsed visits only cells with content, so blank cells are never read.
                foreach (IXLCell cell in used.CellsUsed())
                {
                    if (cell.HasFormula)
                    {
                        continue; // Formulas are not text-rendered (they may reference tokens, too, but the contract is "never clobber a formula by accident").
                    }

                    IXLAddress address = cell.Address;
                    // The key includes the sheet name, so identical coordinates on different
                    // sheets stay distinct.
                    if (skip.Contains((worksheet.Name, address.RowNumber, address.ColumnNumber)))
                    {
                        continue;
                    }

                    // Numeric, boolean and date cells yield text without `{{`, so the next check
                    // skips them.
                    string rawText = cell.GetString();
                    if (!XlsxCellRenderer.MightContainToken(rawText))
                    {
                        continue;
                    }

                    XlsxCellRenderer.RenderInto(cell, rawText, data, context);
                }
            }
        }
    }
}
