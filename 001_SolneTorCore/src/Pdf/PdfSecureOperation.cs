using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Security;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Encrypts an existing PDF with standard (password) security: import the input via
/// <see cref="PdfOpenHelper"/>, apply <see cref="PdfSecuritySettings"/>, then save into a new stream.
/// The output always uses the AES-256 / V5 handler.
/// </summary>
public static class PdfSecureOperation
{
    public static PdfSecureResult Execute(FileInput input, PdfSecureOptions options)
    {
        if (input is null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "An input PDF is required.");
        }

        // An empty owner password is rejected here; an empty user password just leaves the user
        // password unset.
        if (options is null || string.IsNullOrEmpty(options.OwnerPassword))
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "An owner password is required to secure a PDF.");
        }

        // Load the input and clone its pages into a fresh writable document.
        var source = PdfOpenHelper.OpenForImport(input.Content);
        var output = new PdfDocument();
        foreach (var page in source.Pages)
        {
            output.AddPage(page);
        }

        PdfSecuritySettings security = output.SecuritySettings;
        security.OwnerPassword = options.OwnerPassword;
        if (!string.IsNullOrEmpty(options.UserPassword))
        {
            security.UserPassword = options.UserPassword;
        }

        // Each permission flag is copied as given; none is derived from another.
        security.PermitPrint = options.PermitPrint;
        security.PermitModifyDocument = options.PermitModifyDocument;
        security.PermitExtractContent = options.PermitExtractContent;
        security.PermitAnnotations = options.PermitAnnotations;
        security.PermitFormsFill = options.PermitFormsFill;
        security.PermitAssembleDocument = options.PermitAssembleDocument;
        security.PermitFullQualityPrint = options.PermitFullQualityPrint;

        // Unconditionally select the V5 / AES-256 handler.
        output.SecurityHandler.SetEncryptionToV5(true);

        using var stream = new MemoryStream();
        // closeStream: false keeps the memory stream open so ToArray can read it after Save.
        output.Save(stream, closeStream: false);
        return new PdfSecureResult(stream.ToArray());
    }
}
