using System.Collections.Generic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.PdfExtras
{
    /// <summary>
    /// Embedded raster image extraction from a PDF.
    /// Any document that contains no images returns an empty output list (not an error).
    /// </summary>
    public static class PdfExtractImagesOperation
    {
        /// <summary>Extract all embedded raster images from a PDF.</summary>
        /// <param name="input">The PDF input file.</param>
        /// <param name="password">Optional PDF open password.</param>
        /// <returns>
        /// Returned when the PDF parses successfully. A document with no embedded
        /// images is still <b>SUCCESS</b> with an empty output list (not an error).
        /// </returns>
        /// <exception cref="SolneTorException">
        /// Raised with code <c>MISSING_INPUT</c> when no content is supplied, and with
        /// code <c>PASSWORD_REQUIRED</c> when an encrypted PDF is supplied
        /// without a password or with the wrong password.
        /// </exception>
        public static PdfExtractImagesResult Execute(
            FileInput input,
            string? password = null)
        {
            // A null or zero-length content is rejected before PdfPig sees it.
            if (input is null || input.Content == null || input.Content.Length == 0)
                throw new SolneTorException("MISSING_INPUT", "PDF file content is required.");

            // An empty password is treated the same as none.
            var parsingOptions = !string.IsNullOrEmpty(password) ? new ParsingOptions { Password = password } : null;
            var outputs = new List<FileOutput>();

            try
            {
                using var pdfDoc = parsingOptions is not null
                    ? PdfDocument.Open(input.Content!, parsingOptions)
                    : PdfDocument.Open(input.Content!);

                foreach (var page in pdfDoc.GetPages())
                {
                    // Numbering restarts on every page, so names are unique only together with the
                    // page number.
                    int imageIndex = 0;
                    foreach (var img in page.GetImages())
                    {
                        imageIndex++;
                        // Prefer PNG; fall back to the raw bytes when PdfPig
                        // cannot produce a PNG for the image.
                        if (img.TryGetPng(out var pngBytes))
                        {
                            // For example, the second image on page 3 becomes
                            // "page-3-image-2.png".
                            outputs.Add(new FileOutput(
                                FileName: $"page-{page.Number}-image-{imageIndex}.png",
                                Content: pngBytes!,
                                ContentType: "image/png"));
                        }
                        else
                        {
                            // The raw bytes are copied into a new array for the output.
                            outputs.Add(new FileOutput(
                                FileName: $"page-{page.Number}-image-{imageIndex}.bin",
                                Content: img.RawMemory.ToArray(),
                                ContentType: "application/octet-stream"));
                        }
                    }
                }
            }
            catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException ex)
            {
                // Only the encryption exception is mapped; other parse errors propagate unchanged.
                throw new SolneTorException(
                    "PASSWORD_REQUIRED",
                    "The PDF is encrypted. Provide the correct password.",
                    ex);
            }

            return new PdfExtractImagesResult(outputs);
        }
    }
}
