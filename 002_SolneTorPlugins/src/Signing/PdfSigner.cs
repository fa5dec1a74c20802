/*
 * Signs a PDF with a PKCS#12 certificate through Syncfusion and returns the signed bytes. Sign
 * validates the inputs, loads the certificate, then opens the document and adds a signature on its
 * first page. Load failures are rethrown as SolneTorException carrying a trimmed library message,
 * which PluginBase turns into a JSON error envelope.
 */
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;
using SolneTor.Plugins.Licensing;

namespace SolneTor.Plugins.Signing;

internal static class PdfSigner
{
    public static byte[] Sign(byte[] pdfBytes, byte[] certificate, string certificatePassword, PdfSignOptions options)
    {
        // Validation and license registration run before any parsing, so invalid options fail
        // before the certificate or PDF bytes are read.
        PdfSignValidator.Validate(certificate, options);
        SyncfusionLicenseRegistrar.EnsureRegistered();

        PdfCertificate pdfCertificate;
        try
        {
            using var certStream = new MemoryStream(certificate);
            pdfCertificate = new PdfCertificate(certStream, certificatePassword ?? string.Empty);
        }
        catch (Exception ex)
        {
            throw new SolneTorException(ErrorCodes.InternalError, "Unable to read the supplied PKCS#12 signing certificate: " + Sanitize(ex.Message));
        }

        using var inputStream = new MemoryStream(pdfBytes);
        PdfLoadedDocument loadedDocument;
        try
        {
            loadedDocument = new PdfLoadedDocument(inputStream);
        }
        catch (Exception ex)
        {
            // Every failure to open the document is reported under the EncryptedPdfUnsupported
            // code, whatever its cause.
            throw new SolneTorException(ErrorCodes.EncryptedPdfUnsupported, "Unable to open the supplied PDF for signing: " + Sanitize(ex.Message));
        }

        try
        {
            if (loadedDocument.Pages.Count == 0)
            {
                throw new SolneTorException(ErrorCodes.InternalError, "The supplied PDF has no pages to place a signature on.");
            }

            // The signature always goes on the first page, in the field named by
            // PdfSignValidator.ResolveFieldName.
            var page = loadedDocument.Pages[0];
            var signature = new PdfSignature(
                loadedDocument,
                page,
                pdfCertificate,
                PdfSignValidator.ResolveFieldName(options));

            // Optional metadata is set only when non-blank, so whitespace-only values leave these
            // properties untouched.
            if (!string.IsNullOrWhiteSpace(options.Reason))
            {
                signature.Reason = options.Reason;
            }

            if (!string.IsNullOrWhiteSpace(options.Location))
            {
                signature.LocationInfo = options.Location;
            }

            if (!string.IsNullOrWhiteSpace(options.ContactInfo))
            {
                signature.ContactInfo = options.ContactInfo;
            }

            using var output = new MemoryStream();
            loadedDocument.Save(output);
            return output.ToArray();
        }
        finally
        {
            // Runs on success and on every throw after loading, including the no-pages error.
            loadedDocument.Close(true);
        }
    }

    private static string Sanitize(string message)
    {
        // For example, a 250-character message keeps its first 200 characters and gains "…".
        if (string.IsNullOrWhiteSpace(message)) return "unknown error";
        var trimmed = message.Trim();
        return trimmed.Length <= 200 ? trimmed : trimmed.Substring(0, 200) + "…";
    }
}
