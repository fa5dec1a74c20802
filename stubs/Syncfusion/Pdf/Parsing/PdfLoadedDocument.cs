// Stand-in for Syncfusion.Pdf.Parsing's PdfLoadedDocument, handing on to PDFsharp 6.2.4: the PDF is
// opened with PdfReader.Open(stream, PdfDocumentOpenMode.Modify) (an unreadable or encrypted PDF
// throws). Pages gives the page count and page handles. Save writes the document; when a
// PdfSignature was made for it, Save signs it with PDFsharp's digital signature handler (see
// PdfSignature.cs for what that does and doesn't write). Close releases the PDFsharp document.
using PdfSharp.Pdf.IO;
using Syncfusion.Pdf.Security;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace Syncfusion.Pdf.Parsing;

public sealed class PdfLoadedDocument
{
    private readonly SharpDocument _document;

    public PdfLoadedDocument(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _document = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
        Pages = new PdfLoadedPageCollection(_document.PageCount);
    }

    public PdfLoadedPageCollection Pages { get; }

    internal SharpDocument Document => _document;

    // The signature to apply at Save; the last one made wins.
    internal PdfSignature? Signature { get; set; }

    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Signature?.AttachTo(_document);
        _document.Save(stream, closeStream: false);
    }

    public void Close(bool completely)
    {
        _document.Dispose();
    }
}

public sealed class PdfLoadedPageCollection
{
    private readonly int _count;

    internal PdfLoadedPageCollection(int count) => _count = count;

    public int Count => _count;

    public PdfPageBase this[int index]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _count);
            return new PdfPageBase(index);
        }
    }
}
