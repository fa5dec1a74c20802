using SolneTor.Core.Envelope;
using SolneTor.Core.Resources;
using SolneTor.Core.Rendering.Internal;

namespace SolneTor.Core.Rendering;

/// <summary>
/// DOCX → PDF renderer. Substitutes commonly-missing fonts with embedded DejaVu equivalents
/// per an explicit map.
/// </summary>
public static class DocxToPdfRenderer
{
    public static DocxToPdfRenderResult Render(byte[] docx, RenderOptions? options = null)
    {
        // A null or empty array is rejected here, before the engine is called, so the engine
        // always receives at least one byte.
        if (docx is null || docx.Length == 0)
            throw new SolneTorException(StableMessages.PdfRenderFailed, "DOCX bytes were empty.");

        // Options are accepted but not passed on, so every call renders the same way whatever
        // options are given.
        var (pdfBytes, pageCount, warnings) = RenderEngine.Render(docx);
        return new DocxToPdfRenderResult(pdfBytes, pageCount, warnings);
    }
}
