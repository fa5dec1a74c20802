/*
 * PDF conformance levels with fixed numbers; None is zero, so it is the default value.
 */
namespace SolneTor.Core.Conversion
{
    public enum PdfConformance
    {
        None = 0,
        PdfA1B = 1,
        PdfA2B = 2,
        PdfA3B = 3,
        PdfX1A = 4,
    }
}
