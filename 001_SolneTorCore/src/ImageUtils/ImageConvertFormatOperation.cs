/*
 * Re-encodes an image into a caller-chosen format by decoding the input, resolving an encoder and
 * MIME type from the requested format name and quality, and saving into memory. It rejects a
 * missing input or format name, and returns the encoded bytes with the resolved content type.
 */
using System.IO;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils.Internal;

namespace SolneTor.Core.ImageUtils
{
    public static class ImageConvertFormatOperation
    {
        public static ImageConvertFormatResult Execute(
            FileInput input,
            ImageConvertFormatOptions options)
        {
            if (input == null)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, "input is required");
            }

            if (options == null || string.IsNullOrEmpty(options.Format))
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, "options.Format is required");
            }

            SixLabors.ImageSharp.Formats.IImageFormat sourceFormat;

            using (var image = ImageDecodeHelper.Load(input.Content, out sourceFormat))
            {
                // Resolve pairs the encoder (Item1) with its MIME type (Item2), and quality is
                // passed through for formats that use it.
                var pair = ImageFormatHelper.Resolve(options.Format, options.Quality);
                // The result reports the MIME type Resolve returns, not the caller's spelling of
                // Format.
                string contentType = pair.Item2;

                using (var buffer = new MemoryStream())
                {
                    image.Save(buffer, pair.Item1);
                    return new ImageConvertFormatResult(
                        buffer.ToArray(),
                        contentType);
                }
            }
        }
    }
}
