using SolneTor.Core.Envelope;

namespace SolneTor.Core.Conversion
{
    /// <summary>
    /// Reads the pdfConformance option. Blank or "none" means no conformance; the names are matched
    /// ignoring case and surrounding spaces, and anything else is rejected as invalid input.
    /// </summary>
    public static class PdfConformanceParser
    {
        public static PdfConformance Parse(string? value)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case null:
                case "":
                case "none":
                    return PdfConformance.None;
                case "pdfa-1b": return PdfConformance.PdfA1B;
                case "pdfa-2b": return PdfConformance.PdfA2B;
                case "pdfa-3b": return PdfConformance.PdfA3B;
                case "pdfx-1a": return PdfConformance.PdfX1A;
                default:
                    throw new SolneTorException(
                        ErrorCodes.InvalidInput,
                        "Unknown pdfConformance '" + value + "'; use none, pdfa-1b, pdfa-2b, pdfa-3b or pdfx-1a.");
            }
        }

        /// <summary>
        /// The name Parse accepts for each level.
        /// </summary>
        public static string ToWireName(PdfConformance conformance)
        {
            switch (conformance)
            {
                case PdfConformance.PdfA1B: return "pdfa-1b";
                case PdfConformance.PdfA2B: return "pdfa-2b";
                case PdfConformance.PdfA3B: return "pdfa-3b";
                case PdfConformance.PdfX1A: return "pdfx-1a";
                default: return "none";
            }
        }
    }
}
