// Stand-in for Syncfusion.Pdf.Security's PdfSignature, handing on to PDFsharp 6.2.4 digital
// signatures. Making one marks the loaded document for signing; PdfLoadedDocument.Save then calls
// DigitalSignatureHandler.ForDocument(doc, new PdfSharpDefaultSigner(cert, SHA256), options) with
// Reason, Location and the page, and PDFsharp writes a detached PKCS#7 signature (/ByteRange,
// /Contents). The signature is invisible (empty rectangle, no appearance drawn), as the caller sets
// no bounds and PDFsharp's sample appearance needs a font resolver. PDFsharp limits: the signature
// field is always named "Signature1" whatever name is passed here, and ContactInfo is kept but not
// written (PDFsharp 6.2.4 drops it even when set in DigitalSignatureOptions).
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Signatures;
using Syncfusion.Pdf.Parsing;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace Syncfusion.Pdf.Security;

public sealed class PdfSignature
{
    private readonly PdfCertificate _certificate;
    private readonly int _pageIndex;

    public PdfSignature(PdfLoadedDocument document, PdfPageBase page, PdfCertificate certificate, string signatureName)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(certificate);
        _certificate = certificate;
        _pageIndex = page.Index;
        SignatureName = signatureName;
        document.Signature = this;
    }

    // Not used by PDFsharp, which names the field "Signature1".
    public string SignatureName { get; }

    public string? Reason { get; set; }

    public string? LocationInfo { get; set; }

    // Not written by PDFsharp.
    public string? ContactInfo { get; set; }

    internal void AttachTo(SharpDocument document)
    {
        var options = new DigitalSignatureOptions
        {
            Reason = Reason ?? string.Empty,
            Location = LocationInfo ?? string.Empty,
            PageIndex = _pageIndex,
            // Invisible signature, as in Syncfusion when no bounds are set (the caller sets none).
            // PDFsharp's sample appearance would need a font resolver for "Verdana".
            Rectangle = new XRect(0, 0, 0, 0),
            AppearanceHandler = new NoAppearance(),
        };
        var signer = new PdfSharpDefaultSigner(_certificate.Certificate, PdfMessageDigestType.SHA256);
        DigitalSignatureHandler.ForDocument(document, signer, options);
    }

    // Draws nothing, so no font is needed.
    private sealed class NoAppearance : IAnnotationAppearanceHandler
    {
        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
        }
    }
}
