using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Xlsx.Internal
{
    /// <summary>
    /// Locates the template's row marker: the one Excel Range (Name Manager entry) named
    /// <see cref="RowsRangeName" /> - either sheet-scoped (`"'Sheet1'!rows"`) or workbook-scoped
    /// (`"rows"`), exactly one of the two, never both (two competing definitions would make
    /// "which one wins" a guessing game a template author cannot see coming).
    /// </summary>
    internal static class XlsxRowsRangeResolver
    {
        public const string RowsRangeName = "rows";

        /// <summary>
        /// Top-level data key holding the array the <see cref="RowsRangeName" /> row is repeated
        /// over; one segment, named like the range.
        /// </summary>
        public const string RowsKey = RowsRangeName;

        /// <summary>
        /// Returns the single `rows` Range (as defined by the template, whether sheet- or
        /// workbook-scoped) or <c>null</c> when no such Range exists - in which case there is
        /// no row marker and the caller should skip row rendering entirely (plain-cell tokens
        /// still render).
        /// </summary>
        /// <exception cref="SolneTorException">
        /// Thrown (<see cref="ErrorCodes.XlsxInvalidRowsRange" />) when more than
        /// one `rows` Name Manager range exists anywhere in the workbook (workbook-level counts
        /// as one candidate plus one per worksheet), when the single definition is not exactly
        /// one Excel Range (e.g. a union like `A6:B6,D6:E6`), or when that Range spans more
        /// than one row.
        /// </exception>
        public static IXLRange TryResolve(XLWorkbook workbook)
        {
            // Workbook-level Name Manager entries aren't surfaced on IXLWorksheet.DefinedNames;
            // collect each sheet's plus the workbook's own (`workbook.DefinedNames`), then
            // enforce single-match only.
            List<IXLDefinedName> candidates = new List<IXLDefinedName>();

            // The workbook-scoped entry counts as one candidate.
            if (workbook.DefinedNames.TryGetValue(RowsRangeName, out IXLDefinedName workbookLevel))
            {
                candidates.Add(workbookLevel);
            }

            foreach (IXLWorksheet worksheet in workbook.Worksheets)
            {
                // Each worksheet adds at most one candidate of its own.
                if (worksheet.DefinedNames.TryGetValue(RowsRangeName, out IXLDefinedName sheetLevel))
                {
                    candidates.Add(sheetLevel);
                }
            }

            // Returning null rather than throwing means a workbook without the marker simply has
            // no repeated row.
            if (candidates.Count == 0)
            {
                return null;
            }

            // A workbook-level `rows` plus a `rows` scoped to Sheet1 makes two candidates and
            // throws, even when both point at the same cells.
            if (candidates.Count > 1)
            {
                throw new SolneTorException(
                    ErrorCodes.XlsxInvalidRowsRange,
                    string.Format(SolneTorMessages.TemplateXlsxRowRangeAmbiguousFormat, candidates.Count, RowsRangeName));
            }

            IXLDefinedName definedName = candidates[0];
            List<IXLRange> ranges = definedName.Ranges.ToList();
            // A union such as `A6:B6,D6:E6` yields two ranges here and is rejected.
            if (ranges.Count != 1)
            {
                throw new SolneTorException(
                    ErrorCodes.XlsxInvalidRowsRange,
                    string.Format(SolneTorMessages.TemplateXlsxRowRangeNotOneRangeFormat, RowsRangeName, ranges.Count));
            }

            IXLRange resolved = ranges[0];
            // The marker may span any number of columns but exactly one row. `A6:E7` gives a
            // RowCount of 2 and throws.
            if (resolved.RowCount() != 1)
            {
                throw new SolneTorException(
                    ErrorCodes.XlsxInvalidRowsRange,
                    string.Format(SolneTorMessages.TemplateXlsxRowRangeNotOneRowFormat, RowsRangeName, resolved.RowCount()));
            }

            return resolved;
        }

        /// <summary>
        /// Deletes the `rows` marker from every place it could be defined - the workbook itself
        /// and every worksheet - so a rendered output never carries the template-only marker
        /// (and so a second <see cref="TryResolve" /> call on the same workbook sees none). A
        /// no-op when nothing matches.
        /// </summary>
        public static void Remove(XLWorkbook workbook)
        {
            // Checked first so a workbook without the marker passes through unchanged.
            if (workbook.DefinedNames.Contains(RowsRangeName))
            {
                workbook.DefinedNames.Delete(RowsRangeName);
            }

            foreach (IXLWorksheet worksheet in workbook.Worksheets)
            {
                if (worksheet.DefinedNames.Contains(RowsRangeName))
                {
                    worksheet.DefinedNames.Delete(RowsRangeName);
                }
            }
        }
    }
}
