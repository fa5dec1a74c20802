// Stand-in for Syncfusion's DOCX -> PDF converter (Syncfusion.DocToPDFConverter). It has no
// renderer: ConvertToPDF always throws NotSupportedException, so SolneTor's conversion ladder
// records the rung as failed and falls through to its own renderer. Settings.PdfConformanceLevel is
// kept but has no effect.
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf;

namespace Syncfusion.DocToPDFConverter;

public sealed class DocToPDFConverterSettings
{
    public PdfConformanceLevel PdfConformanceLevel { get; set; } = PdfConformanceLevel.None;
}

public sealed class DocToPDFConverter : IDisposable
{
    public DocToPDFConverterSettings Settings { get; } = new DocToPDFConverterSettings();

    public PdfDocument ConvertToPDF(WordDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        throw new NotSupportedException(
            "DOCX to PDF rendering is not available in this Syncfusion stand-in.");
    }

    public void Dispose()
    {
    }
}
