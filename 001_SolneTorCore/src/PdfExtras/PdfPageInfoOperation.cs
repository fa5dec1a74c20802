using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.PdfExtras
{
    /// <summary>
    /// Per-page geometry of a PDF: each page's size in points as defined, before its rotation, and
    /// the rotation in degrees (clockwise: 0, 90, 180 or 270).
    /// </summary>
    public static class PdfPageInfoOperation
    {
        /// <exception cref="SolneTorException">
        /// Raised with code <c>WRONG_PASSWORD</c> when an encrypted PDF is supplied without a
        /// password or with the wrong password.
        /// </exception>
        public static PdfPageInfoResult Execute(FileInput input, string? password)
        {
            // An empty password is treated the same as none.
            var parsingOptions = !string.IsNullOrEmpty(password) ? new ParsingOptions { Password = password } : null;

            try
            {
                using var pdfDoc = parsingOptions is not null
                    ? PdfDocument.Open(input.Content, parsingOptions)
                    : PdfDocument.Open(input.Content);

                // PdfPig reports the displayed size, swapped for a quarter turn, so it is swapped
                // back: an A4 portrait page turned 90 degrees is still 595 x 842.
                var pages = pdfDoc.GetPages().Select(page =>
                {
                    bool quarterTurn = page.Rotation.Value % 180 != 0;
                    return new PdfPageInfo(
                        page.Number,
                        quarterTurn ? page.Height : page.Width,
                        quarterTurn ? page.Width : page.Height,
                        page.Rotation.Value);
                }).ToList();

                return new PdfPageInfoResult(pages);
            }
            catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException ex)
            {
                throw new SolneTorException(
                    ErrorCodes.WrongPassword,
                    "The PDF is encrypted. Provide the correct password.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Pages in document order.
    /// </summary>
    public sealed record PdfPageInfoResult(IReadOnlyList<PdfPageInfo> Pages);

    /// <summary>
    /// One page: 1-based number, unrotated width and height in points, rotation in degrees.
    /// </summary>
    public sealed record PdfPageInfo(int PageNumber, double WidthPt, double HeightPt, int Rotation);
}
