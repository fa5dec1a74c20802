/*
 * Maps an output format name to an ImageSharp encoder and its MIME type. ImageDecodeHelper.SaveAs
 * calls it to re-encode in the source format and falls back to another encoder when it throws.
 */
using System;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.ImageUtils.Internal
{
    internal static class ImageFormatHelper
    {
        public static (IImageEncoder Encoder, string MimeType) Resolve(string format, int? quality)
        {
            // Matching ignores case and surrounding spaces, and null means PNG.
            string key = (format ?? "png").Trim().ToLowerInvariant();
            return key switch
            {
                "png" => (new PngEncoder(), "image/png"),
                "jpeg" or "jpg" => (new JpegEncoder { Quality = ClampQuality(quality) }, "image/jpeg"),
                "gif" => (new GifEncoder(), "image/gif"),
                "bmp" => (new BmpEncoder(), "image/bmp"),
                "webp" => (new WebpEncoder { Quality = ClampQuality(quality) }, "image/webp"),
                _ => throw new SolneTorException(ErrorCodes.ImageUnsupportedFormat, "IMAGE_UNSUPPORTED_OUTPUT_FORMAT::" + format + "!")
            };
        }

        private static int ClampQuality(int? quality)
        {
            // Only JPEG and WebP use quality. Null gives 75, and other values are clamped to 1
            // through 100, e.g. 0 becomes 1 and 150 becomes 100.
            int value = quality ?? 75;
            return Math.Max(1, Math.Min(100, value));
        }
    }
}
