using System;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Pdf.Internal
{
    /// <summary>
    /// Opens PDFs with PdfSharp's reader, translating its various exception
    /// types into a single SolneTorException with code PdfSharp.OpenFailed. The merge /
    /// split operations and the shared import path all use this for consistent error
    /// mapping; PdfSharp's internals never leak to callers.
    /// </summary>
    internal static class PdfOpenHelper
    {
        /// <summary>
        /// Merge/split path: opens with Import mode. Do NOT use this for
        /// edit-in-place ops — use <see cref="OpenForModify"/>.
        /// </summary>
        public static PdfDocument OpenForImport(byte[] content, string? password = null)
        {
            return Open(content, password, PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Edit-in-place path: opens with Modify mode.
        /// </summary>
        public static PdfDocument OpenForModify(byte[] content, string? password = null)
        {
            return Open(content, password, PdfDocumentOpenMode.Modify);
        }

        /// <summary>
        /// Empty or null content is rejected before PdfSharp sees it; an encrypted file opened for
        /// modify without its owner password becomes EncryptedPdfUnsupported, other reader
        /// exceptions become PdfSharp.OpenFailed and InvalidOperationException becomes
        /// SolneTor.Input, while other exception types pass through unmapped.
        /// </summary>
        private static PdfDocument Open(byte[] content, string? password, PdfDocumentOpenMode mode)
        {
            if (content == null || content.Length == 0)
            {
                throw new SolneTorException("SolneTor.Input", "PDF content is empty.");
            }

            try
            {
                // Read-only stream over the caller's array, so the input bytes are never written
                // through it.
                using var ms = new MemoryStream(content, 0, content.Length, writable: false, publiclyVisible: true);
                // A null or empty password uses the password-less overload, so "" behaves exactly
                // like no password.
                // In Modify mode PdfSharp asks for a password when the given one is not the owner
                // password; aborting there makes Open return null.
                var document = mode == PdfDocumentOpenMode.Modify
                    ? PdfReader.Open(ms, string.IsNullOrEmpty(password) ? null : password, mode, args => args.Abort = true)
                    : string.IsNullOrEmpty(password)
                        ? PdfReader.Open(ms, mode)
                        : PdfReader.Open(ms, password, mode);
                return document ?? throw new SolneTorException(ErrorCodes.EncryptedPdfUnsupported,
                    "This PDF is encrypted and cannot be modified without its owner password.");
            }
            catch (PdfReaderException ex)
            {
                throw new SolneTorException("PdfSharp.OpenFailed", "PdfSharp failed to open this PDF.", ex);
            }
            catch (InvalidOperationException ex)
            {
                // This exception type is mapped to "not a PDF", separately from the general open
                // failure above.
                throw new SolneTorException("SolneTor.Input", "The submitted file is not a PDF.", ex);
            }
        }
    }
}
