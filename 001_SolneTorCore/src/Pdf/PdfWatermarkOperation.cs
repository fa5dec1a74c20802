using System;
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SixLabors.ImageSharp.Processing;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Fonts;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf
{
    /// <summary>
    /// <c>pdf.watermark</c> (text or image): draws one repeated watermark —
    /// either a text string (with <c>{page}</c>/<c>{pageCount}</c>/<c>{date}</c> tokens expanded
    /// per page) or an opacity-applied image — onto every page of the PDF. The document
    /// is stamped in place, keeping its information and form, and the watermark is drawn on top of
    /// each page's original content. Text opacity is carried by the brush colour's alpha; image opacity is applied
    /// to the pixels before the image is handed to <c>XImage</c>.
    /// </summary>
    public static class PdfWatermarkOperation
    {
        public static PdfWatermarkResult Execute(FileInput input, PdfWatermarkOptions options)
        {
            if (input == null) throw new SolneTorException("SolneTor.Input", "A PDF input is required.");
            if (options == null) throw new SolneTorException("SolneTor.Input", "Watermark options are required.");

            bool hasText = !string.IsNullOrEmpty(options.Text);
            bool hasImage = options.ImageContent is { Length: > 0 };
            // Both or neither given are rejected; an empty image array counts as absent, just as
            // an empty text does.
            if (hasText == hasImage)
            {
                throw new SolneTorException(
                    "SolneTor.Input",
                    "Exactly one of 'text' or 'imageContent' must be provided.");
            }
            // Range is inclusive: 0 gives a fully transparent mark and 1 a fully opaque one.
            if (options.Opacity < 0.0 || options.Opacity > 1.0)
            {
                throw new SolneTorException("SolneTor.Input", "Watermark opacity must be between 0 and 1.");
            }

            // Runs before any XFont is built, since the text path creates fonts by
            // SolneTorFontResolver.FamilyName.
            SolneTorFontResolver.EnsureRegistered();

            // Stamped in place, so /Info and /AcroForm survive. Opened without a password: an
            // encrypted PDF, which PdfSharp will not modify that way, is rebuilt from its imported
            // pages instead, and one with a user password fails here and has to be unlocked first.
            PdfDocument document;
            try
            {
                document = PdfOpenHelper.OpenForModify(input.Content, password: null);
            }
            catch (SolneTorException ex) when (ex.Code == ErrorCodes.EncryptedPdfUnsupported)
            {
                var source = PdfOpenHelper.OpenForImport(input.Content, password: null);
                document = new PdfDocument();
                foreach (PdfPage page in source.Pages)
                {
                    document.AddPage(page);
                }
            }
            int pageCount = document.PageCount;

            // Decoded and re-encoded once for the whole document, not once per page.
            byte[]? preparedImage = hasImage
                ? PrepareImage(options.ImageContent!, options.Opacity)
                : null;

            // Page numbers are 1-based to match the {page} token, so pages[pageNumber - 1] is the
            // page.
            for (int pageNumber = 1; pageNumber <= pageCount; pageNumber++)
            {
                PdfPage page = document.Pages[pageNumber - 1];
                using var gfx = XGraphics.FromPdfPage(page);
                if (hasText)
                {
                    // Tokens are expanded per page, so page 3 of 10 renders "{page}/{pageCount}"
                    // as "3/10".
                    DrawTextWatermark(gfx, page, options, pageNumber, pageCount);
                }
                else
                {
                    DrawImageWatermark(gfx, page, preparedImage!, options);
                }
            }

            using var saved = new System.IO.MemoryStream();
            document.Save(saved, closeStream: false);
            return new PdfWatermarkResult(saved.ToArray(), pageCount);
        }

        private static void DrawTextWatermark(
            XGraphics gfx, PdfPage page, PdfWatermarkOptions options, int pageNumber, int pageCount)
        {
            string text = ExpandTokens(options.Text!, pageNumber, pageCount, options.Now);
            var font = new XFont(SolneTorFontResolver.FamilyName, options.FontSize);
            // Opacity is folded into the brush alpha; opacity 0.5 gives alpha round(127.5) = 128.
            var brush = new XSolidBrush(ColorFromHex(options.ColorHex, options.Opacity));

            XSize size = gfx.MeasureString(text, font);

            (double x, double y) = AnchorPosition(
                page.Width.Point, page.Height.Point, size.Width, size.Height,
                options.MarginPoints, options.Anchor);

            // Save/Restore keep the rotation confined to this watermark, not to later drawing on
            // the same page.
            gfx.Save();
            try
            {
                if (options.RotationDegrees != 0.0)
                {
                    // Rotates around the box centre, so the anchor position holds for the
                    // unrotated box and rotation turns it in place.
                    var center = new XPoint(x + size.Width / 2.0, y + size.Height / 2.0);
                    gfx.RotateAtTransform(options.RotationDegrees, center);
                }
                gfx.DrawString(text, font, brush, new XRect(x, y, size.Width, size.Height), XStringFormats.TopLeft);
            }
            finally
            {
                gfx.Restore();
            }
        }

        private static void DrawImageWatermark(
            XGraphics gfx, PdfPage page, byte[] preparedImagePng, PdfWatermarkOptions options)
        {
            using var ms = new System.IO.MemoryStream(preparedImagePng, 0, preparedImagePng.Length, writable: false, publiclyVisible: true);
            using var xImage = XImage.FromStream(ms);

            // Without explicit sizes, the pixel count is used as points, so a 200 px wide image is
            // 200 pt wide.
            double width = options.ImageWidthPoints ?? xImage.PixelWidth;
            double height = options.ImageHeightPoints ?? xImage.PixelHeight;
            (double x, double y) = AnchorPosition(
                page.Width.Point, page.Height.Point, width, height,
                options.MarginPoints, options.Anchor);

            gfx.Save();
            try
            {
                if (options.RotationDegrees != 0.0)
                {
                    var center = new XPoint(x + width / 2.0, y + height / 2.0);
                    gfx.RotateAtTransform(options.RotationDegrees, center);
                }
                gfx.DrawImage(xImage, x, y, width, height);
            }
            finally
            {
                gfx.Restore();
            }
        }

        /// <summary>
        /// Decodes the caller's image, multiplies its alpha channel by
        /// <paramref name="opacity"/> and re-encodes it as PNG, so the opacity-applied bytes
        /// are always PNG-embeddable regardless of the caller's original format.
        /// </summary>
        private static byte[] PrepareImage(byte[] imageContent, double opacity)
        {
            using var source = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(imageContent);
            // Applies the opacity to the pixels, because the image path has no brush to carry an
            // alpha.
            source.Mutate(x => x.Opacity((float)opacity));

            using var ms = new System.IO.MemoryStream();
            source.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            return ms.ToArray();
        }

        internal static string ExpandTokens(string text, int pageNumber, int pageCount, DateTime? now)
        {
            string result = text;

            // {date} is checked and replaced first, and it only requires a timestamp when the
            // token actually appears.
            if (result.Contains(PdfWatermarkTokens.Date))
            {
                if (now == null)
                {
                    throw new SolneTorException(
                        "SolneTor.Input",
                        "The '{date}' token requires a timestamp, but none was provided. The API " +
                        "boundary always sets one; this is an internal/SDK-level error.");
                }
                result = result.Replace(
                    PdfWatermarkTokens.Date,
                    now.Value.ToString(PdfWatermarkTokens.DateFormat, CultureInfo.InvariantCulture));
            }
            // Invariant culture keeps the digits the same whatever the server locale.
            result = result.Replace(PdfWatermarkTokens.PageNumber, pageNumber.ToString(CultureInfo.InvariantCulture));
            result = result.Replace(PdfWatermarkTokens.PageCount, pageCount.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        internal static XColor ColorFromHex(string hex, double opacity)
        {
            // Only the exact form #RRGGBB is accepted; "#C00" or "CC0000" throw, while bad hex
            // digits throw from Convert, not as SolneTorException.
            if (string.IsNullOrWhiteSpace(hex) || hex[0] != '#' || hex.Length != 7)
            {
                throw new SolneTorException(
                    "SolneTor.Input", "Watermark color must be a #RRGGBB hex string, e.g. '#CC0000'. Got '" + hex + "'.");
            }
            int r = Convert.ToInt32(hex.Substring(1, 2), 16);
            int gVal = Convert.ToInt32(hex.Substring(3, 2), 16);
            int b = Convert.ToInt32(hex.Substring(5, 2), 16);
            // Opacity is scaled to 0–255 for alpha, e.g. 0.2 gives 51.
            return XColor.FromArgb((int)Math.Round(opacity * 255.0), r, gVal, b);
        }

        /// <summary>
        /// Translates the 9-point named anchor + margin into an absolute (x, y) placement —
        /// the shared math behind both the text and image draw paths.
        /// </summary>
        internal static (double x, double y) AnchorPosition(
            double pageWidth, double pageHeight,
            double contentWidth, double contentHeight,
            double margin, WatermarkAnchor anchor)
        {
            // Centre anchors ignore the margin; on a 612 pt page a 100 pt wide box sits at x =
            // 256, and with TopRight and margin 36 it sits at x = 476.
            double x = anchor switch
            {
                WatermarkAnchor.TopLeft or WatermarkAnchor.MiddleLeft or WatermarkAnchor.BottomLeft => margin,
                WatermarkAnchor.TopCenter or WatermarkAnchor.MiddleCenter or WatermarkAnchor.BottomCenter =>
                    (pageWidth - contentWidth) / 2.0,
                WatermarkAnchor.TopRight or WatermarkAnchor.MiddleRight or WatermarkAnchor.BottomRight =>
                    pageWidth - contentWidth - margin,
                _ => (pageWidth - contentWidth) / 2.0
            };

            // y runs downward from the top in XGraphics, so Bottom anchors take pageHeight −
            // height − margin, e.g. 792 − 20 − 36 = 736.
            double y = anchor switch
            {
                WatermarkAnchor.TopLeft or WatermarkAnchor.TopCenter or WatermarkAnchor.TopRight => margin,
                WatermarkAnchor.MiddleLeft or WatermarkAnchor.MiddleCenter or WatermarkAnchor.MiddleRight =>
                    (pageHeight - contentHeight) / 2.0,
                WatermarkAnchor.BottomLeft or WatermarkAnchor.BottomCenter or WatermarkAnchor.BottomRight =>
                    pageHeight - contentHeight - margin,
                _ => (pageHeight - contentHeight) / 2.0
            };

            return (x, y);
        }
    }
}
