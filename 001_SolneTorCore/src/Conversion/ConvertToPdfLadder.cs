using System;
using System.Collections.Generic;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Conversion
{
    /// <summary>
    /// Runs the enabled rungs in order; the first one that returns a readable PDF wins. When every
    /// rung fails, one SolneTorException lists each rung's reason.
    /// </summary>
    public static class ConvertToPdfLadder
    {
        public static ConvertToPdfLadderResult Execute(byte[] sourceBytes, IReadOnlyList<ConversionRung> rungs)
        {
            var reasons = new List<string>();
            foreach (var rung in rungs)
            {
                // A disabled rung is skipped without running and leaves no reason behind.
                if (!rung.Enabled)
                {
                    continue;
                }

                var outcome = rung.Run(sourceBytes);
                if (!outcome.Succeeded || outcome.PdfBytes == null)
                {
                    reasons.Add(rung.Name + ": " + outcome.FailureReason);
                    continue;
                }

                // Bytes that do not open as a PDF count as a failed rung, so the next rung still
                // gets its chance.
                int pages;
                try
                {
                    using var document = PdfOpenHelper.OpenForImport(outcome.PdfBytes, null);
                    pages = document.PageCount;
                }
                catch (Exception ex)
                {
                    reasons.Add(rung.Name + ": the output is not a readable PDF (" + ex.Message + ")");
                    continue;
                }

                return new ConvertToPdfLadderResult(outcome.PdfBytes, rung.Name, pages);
            }

            throw new SolneTorException(
                ErrorCodes.ConversionNotConfigured,
                reasons.Count == 0
                    ? "No conversion engine is enabled."
                    : "No conversion engine produced a PDF. " + string.Join(" | ", reasons));
        }
    }
}
