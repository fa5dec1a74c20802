using SolneTor.Core.Conversion;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.Conversion
{
    // License-gated enforcement of per-request PDF conformance.
    //
    // - empty / unspecified -> none. Existing callers are unaffected.
    // - PDF/A or PDF/X requested with watermark_required=false -> resolved level.
    // - PDF/A or PDF/X requested with watermark_required=true
    //   -> EditionRequired.
    internal static class PdfConformanceGate
    {
        /// <summary>
        /// Only a non-None conformance consults the licence; None always passes, whatever the
        /// entitlements.
        /// </summary>
        public static PdfConformance Resolve(string requested, LicenseValidationResult validated)
        {
            PdfConformance parsed = PdfConformanceParser.Parse(requested);
            if (parsed == PdfConformance.None)
            {
                return parsed;
            }
            // Watermarked levels are refused outright instead of silently downgrading to a
            // non-conformant PDF.
            if (validated.Entitlements.WatermarkRequired)
            {
                throw new SolneTorException(
                    ErrorCodes.EditionRequired,
                    PdfConformanceParser.ToWireName(parsed) +
                    " is not enabled for the current pricing level.");
            }
            return parsed;
        }
    }
}
