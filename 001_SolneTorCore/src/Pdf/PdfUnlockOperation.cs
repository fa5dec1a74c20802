using PdfSharp.Pdf;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf
{
    /// <summary>
    /// <c>pdf.unlock</c>: decrypt a password-protected PDF and return an
    /// unencrypted copy the user can keep. Reuses <see cref="PdfOpenHelper"/> for consistent
    /// error mapping (wrong password, not a PDF, corrupted file all map predictably).
    /// </summary>
    public static class PdfUnlockOperation
    {
        public static PdfUnlockResult Execute(FileInput input, PdfUnlockOptions options)
        {
            if (input == null) throw new SolneTorException("SolneTor.Input", "A PDF input is required.");
            // An empty password is rejected here, because the open helper would treat it as no
            // password and unlocking would mean nothing.
            if (options == null || string.IsNullOrEmpty(options.Password))
            {
                throw new SolneTorException("SolneTor.Input", "A password is required.");
            }

            // Import mode is needed so the pages can be added to another document below.
            var source = PdfOpenHelper.OpenForImport(input.Content, options.Password);

            // Copy-by-reference into a fresh document; PdfSharp drops the /Encrypt dictionary
            // because the new document has no encryption state attached.
            var output = new PdfDocument();
            foreach (PdfPage page in source.Pages)
            {
                // Pages are copied in source order; an encrypted file with the wrong password has
                // already thrown on open.
                output.AddPage(page);
            }

            using var saved = new System.IO.MemoryStream();
            // closeStream false keeps the MemoryStream open so ToArray can read it afterwards.
            output.Save(saved, closeStream: false);
            return new PdfUnlockResult(saved.ToArray());
        }
    }
}
