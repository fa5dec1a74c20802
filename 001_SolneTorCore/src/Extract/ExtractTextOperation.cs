using System.Collections.Generic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;
using SolneTor.Core.Envelope;
using SolneTor.Core.Files;

namespace SolneTor.Core.Extract
{
    public static class ExtractTextOperation
    {
        /// <summary>
        /// Extracts text from every page of a PDF. <paramref name="pdfContent"/> is the document bytes;
        /// <paramref name="password"/> reads a protected PDF (null/empty => an
        /// unprotected read). An empty byte array, a non-PDF, or an encrypted
        /// document that cannot be read all surface as a <see cref="SolneTorException"/>.
        /// </summary>
        public static ExtractTextResult Execute(byte[] pdfContent, string password = null)
        {
            if (pdfContent == null || pdfContent.Length == 0)
            {
                throw new SolneTorException(
                    ErrorCodes.InvalidInput,
                    ExtractTextMessages.PdfRequired);
            }

            // A non-PDF (a jpeg / docx / zip) is a wrong format, distinct from a PDF PdfPig then fails to parse.
            FileSignature.RequirePdf(pdfContent, fileName: null);

            try
            {
                ParsingOptions options = string.IsNullOrEmpty(password)
                    ? null
                    : new ParsingOptions { Password = password };

                using (PdfDocument document = options == null
                    ? PdfDocument.Open(pdfContent)
                    : PdfDocument.Open(pdfContent, options))
                {
                    // Page.Text is PdfPig's per-page string; a null text becomes an empty slot, so a caller
                    // never has to defend against a null element.
                    List<string> pages = new List<string>();
                    foreach (Page page in document.GetPages())
                    {
                        pages.Add(page.Text ?? string.Empty);
                    }

                    return new ExtractTextResult(
                        pages,
                        string.Join(ExtractTextMessages.PageSeparator, pages));
                }
            }
            catch (PdfDocumentEncryptedException encryptedException)
            {
                // The parser's own "this document is encrypted / password-protected" signal.
                throw new SolneTorException(
                    ErrorCodes.WrongPassword,
                    ExtractTextMessages.PdfReadFailed, encryptedException);
            }
        }
    }
}
