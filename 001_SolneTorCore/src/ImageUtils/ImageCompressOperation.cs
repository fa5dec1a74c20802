/*
 * Shrinks an encoded image by decoding it, scaling it down to fit the optional maximum width and
 * height, and re-encoding it in its detected format. JPEG and WebP output goes through the shared
 * quality-aware encoder lookup, PNG uses maximum lossless compression, and any other format is
 * written back with its own encoder. The result carries the new bytes together with the input and
 * output sizes.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils.Internal;

namespace SolneTor.Core.ImageUtils
{
    public static class ImageCompressOperation
    {
        public static ImageCompressResult Execute(FileInput input, ImageCompressOptions options)
        {
            if (input == null)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, "input is required");
            }

            // With no options the quality is 75 and no resizing happens.
            options = options ?? new ImageCompressOptions(75, null, null);

            SixLabors.ImageSharp.Formats.IImageFormat format;
            using (Image image = ImageDecodeHelper.Load(input.Content, out format))
            {
                // A non-positive maximum counts as unset, so 0 and null both leave that side
                // unconstrained.
                if ((options.MaxWidth.HasValue && options.MaxWidth.Value > 0) ||
                    (options.MaxHeight.HasValue && options.MaxHeight.Value > 0))
                {
                    // A side is capped only when its limit is smaller than the image, so images
                    // are never enlarged; a side left at 0 lets ImageSharp derive it from the
                    // aspect ratio.
                    int targetWidth = options.MaxWidth.HasValue && options.MaxWidth.Value > 0 && options.MaxWidth.Value < image.Width
                        ? options.MaxWidth.Value
                        : 0;
                    int targetHeight = options.MaxHeight.HasValue && options.MaxHeight.Value > 0 && options.MaxHeight.Value < image.Height
                        ? options.MaxHeight.Value
                        : 0;

                    if (targetWidth > 0 || targetHeight > 0)
                    {
                        // Example: a 4000x3000 image with MaxWidth 1000 and no MaxHeight gives
                        // Size(1000, 0), which ResizeMode.Max turns into 1000x750.
                        image.Mutate(x => x.Resize(new ResizeOptions
                        {
                            Size = new Size(targetWidth, targetHeight),
                            Mode = ResizeMode.Max,
                        }));
                    }
                }

                // Lowercased so that format names with any capitalisation match the literal
                // comparisons below.
                string normalized = format.Name.ToLowerInvariant();
                using (var buffer = new MemoryStream())
                {
                    if (normalized == "jpeg" || normalized == "webp")
                    {
                        var encoder = ImageFormatHelper.Resolve(normalized, options.Quality).Item1;
                        image.Save(buffer, encoder);
                    }
                    else if (normalized == "png")
                    {
                        image.Save(buffer, new PngEncoder { CompressionLevel = PngCompressionLevel.BestCompression });
                    }
                    else
                    {
                        ImageDecodeHelper.SaveAs(image, buffer, format);
                    }

                    // The output size is not compared with the input size, so callers get both
                    // values even if re-encoding made the file larger.
                    return new ImageCompressResult(
                        buffer.ToArray(),
                        input.Content.Length,
                        (int)buffer.Length);
                }
            }
        }
    }
}
