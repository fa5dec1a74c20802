using System.Collections.Generic;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.PdfExtras
{
    /// <summary>
    /// The images extracted from a PDF, in page order; empty when the document has none.
    /// </summary>
    public sealed record PdfExtractImagesResult(IReadOnlyList<FileOutput> Images);
}
