/*
 * Records provenance keys in a PDF's document information dictionary and returns the saved bytes.
 * Stamp first opens the file for modification. When the helper reports EncryptedPdfUnsupported, it
 * instead imports the pages into a new document, copies five standard info fields, and stamps
 * that. Both paths share ApplyProvenanceKeys, so the same six keys are written either way.
 */
using System.Globalization;
using System.IO;
using PdfSharp.Pdf;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Provenance
{
    /// <summary>
    /// PDF provenance stamper.
    /// Updates /Info dict directly for unencrypted PDFs, or rebuilds the document via import
    /// for encrypted documents.
    /// </summary>
    public static class PdfProvenanceStamper
    {
        public static byte[] Stamp(byte[] pdfBytes, ProvenanceInfo info)
        {
            if (pdfBytes == null) throw new SolneTorException(ErrorCodes.InvalidInput, nameof(pdfBytes) + " must not be null");
            if (info == null) throw new SolneTorException(ErrorCodes.InvalidInput, nameof(info) + " must not be null");

            try
            {
                // Owner password is null; an encrypted file surfaces as EncryptedPdfUnsupported and
                // takes the rebuild path.
                var doc = PdfOpenHelper.OpenForModify(pdfBytes, password: null);
                ApplyProvenanceKeys(doc.Info, info);

                using var output = new MemoryStream();
                // The false argument leaves the MemoryStream open, so ToArray can still read it
                // after saving.
                doc.Save(output, false);
                return output.ToArray();
            }
            catch (SolneTorException ex) when (ex.Code == ErrorCodes.EncryptedPdfUnsupported)
            {
                // PdfSharp does not support Encrypt on save — rebuild via Import.
                var staging = PdfOpenHelper.OpenForImport(pdfBytes);
                var clean = new PdfDocument();
                // Each page of the import-mode document is copied into the new one. No other
                // document-level content of the source is carried over, apart from the info fields
                // set below.
                foreach (PdfPage page in staging.Pages)
                    clean.AddPage(page);

                // Only title, author, subject, keywords and creator carry over; any other info
                // entries of the source are not copied.
                clean.Info.Title = staging.Info.Title;
                clean.Info.Author = staging.Info.Author;
                clean.Info.Subject = staging.Info.Subject;
                clean.Info.Keywords = staging.Info.Keywords;
                clean.Info.Creator = staging.Info.Creator;
                ApplyProvenanceKeys(clean.Info, info);

                using var output = new MemoryStream();
                clean.Save(output, false);
                return output.ToArray();
            }
        }

        private static void ApplyProvenanceKeys(PdfDocumentInformation target, ProvenanceInfo info)
        {
            // Unlike the OOXML stamper, the GeneratedByUserId key here receives the user name when
            // one is set, falling back to the id.
            var createdByUser = info.GeneratedByUserName ?? info.GeneratedByUserId;

            target.Elements.SetString(SolneTorProvenanceKeys.Pdf.TemplateId, info.TemplateId);
            target.Elements.SetString(SolneTorProvenanceKeys.Pdf.TemplateName, info.TemplateName);
            target.Elements.SetString(SolneTorProvenanceKeys.Pdf.TemplateVersion, info.TemplateVersion);
            target.Elements.SetString(SolneTorProvenanceKeys.Pdf.GeneratedByUserId, createdByUser);
            target.Elements.SetString(SolneTorProvenanceKeys.Pdf.GeneratedUtc,
                info.GeneratedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            target.Elements.SetString(SolneTorProvenanceKeys.Pdf.SolneTorVersion, info.SolneTorVersion);
        }
    }
}
