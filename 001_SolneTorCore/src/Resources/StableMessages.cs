namespace SolneTor.Core.Resources
{
    /// <summary>
    /// Code, messages and warning of the in-house DOCX to PDF renderer. PdfRenderFailed is the
    /// error code, the same as DocxToPdfRenderer reports for empty input.
    /// </summary>
    internal static class StableMessages
    {
        public const string PdfRenderFailed = "RENDER_ERROR";
        public const string PdfRenderMissingMainDocumentPart = "Missing MainDocumentPart.";
        public const string PdfRenderMissingBody = "Missing document body.";
        public const string PdfRenderMultipleSectionsMerged = "The document has several sections; only the body-level section's page size, margins, header and footer are applied.";
    }
}
