// Stand-in for Syncfusion.Pdf's PdfDocument, PdfConformanceLevel and PdfPageBase. The converter
// stand-in never produces a PdfDocument (ConvertToPDF throws), so this one only holds bytes it is
// given; PdfPageBase is the page handle PdfLoadedDocument.Pages hands out for signing.
namespace Syncfusion.Pdf;

public enum PdfConformanceLevel
{
    None,
    Pdf_A1B,
    Pdf_A1A,
    Pdf_A2A,
    Pdf_A2B,
    Pdf_A3B,
    Pdf_X1A2001,
}

public class PdfDocument : IDisposable
{
    private readonly byte[] _bytes;

    internal PdfDocument(byte[] bytes) => _bytes = bytes;

    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        stream.Write(_bytes, 0, _bytes.Length);
    }

    public void Dispose()
    {
    }
}

// A page of a loaded document, known by its zero-based index.
public class PdfPageBase
{
    internal PdfPageBase(int index) => Index = index;

    internal int Index { get; }
}
