using SolneTor.Core.Conversion;
using SolneTor.Core.Rendering;

namespace SolneTor.Plugins.Conversion
{
    // Second rung of the standard PDF ladder: in-house DOCX → PDF renderer.
    //
    // Routes the source DOCX through the in-house renderer before falling
    // through to ExportPdfDocumentRung. Any exception or empty output is
    // reported as a failed rung so the ladder moves on.
    internal static class InHouseRenderRung
    {
        public const string Name = "SolneTorRender";

        public static ConversionRung Build()
            => new ConversionRung(Name, enabled: true, TryConvert);

        /// <summary>
        /// Never throws: every exception and empty result becomes a Failed outcome, so the ladder
        /// can try the next rung.
        /// </summary>
        private static ConversionRungOutcome TryConvert(byte[] sourceBytes)
        {
            try
            {
                DocxToPdfRenderResult result = DocxToPdfRenderer.Render(sourceBytes);
                // Empty output is treated as failure so the ladder falls through instead of
                // returning a zero-byte PDF.
                if (result.Content.Length == 0)
                {
                    return ConversionRungOutcome.Failed(
                        "In-house renderer returned empty bytes.");
                }
                return ConversionRungOutcome.Ok(result.Content);
            }
            catch (System.Exception ex)
            {
                return ConversionRungOutcome.Failed(
                    "In-house renderer threw: " + ex.Message);
            }
        }
    }
}
