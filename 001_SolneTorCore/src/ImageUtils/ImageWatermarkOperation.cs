/*
 * Draws an overlay image onto a base image at a named position with a given opacity, optionally
 * resizing the overlay first. The base is decoded with ImageDecodeHelper and re-encoded in its own
 * format. ComputeLocation turns the position name and margin into the overlay's top-left pixel.
 */
using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils.Internal;

namespace SolneTor.Core.ImageUtils
{
    public static class ImageWatermarkOperation
    {
        public static ImageWatermarkResult Execute(FileInput baseImage, FileInput overlayImage, ImageWatermarkOptions options)
        {
            if (baseImage is null)
            {
                throw new SolneTorException(ErrorCodes.ImageInvalidWatermark, "IMAGE_WATERMARK_REQUIRES_BASE");
            }

            if (overlayImage is null)
            {
                throw new SolneTorException(ErrorCodes.ImageInvalidWatermark, "IMAGE_WATERMARK_REQUIRES_OVERLAY");
            }

            if (options is null)
            {
                // Defaults are centered, fully opaque, a margin of 10 and no resizing.
                options = new ImageWatermarkOptions("center", 1F, 10, null);
            }

            // Opacity is checked before any decoding, so an out-of-range value fails without
            // loading either image.
            if (options.Opacity < 0F || options.Opacity > 1F)
            {
                throw new SolneTorException(ErrorCodes.ImageInvalidWatermark, $"IMAGE_WATERMARK_OPACITY_INVALID::{options.Opacity}");
            }

            using var decodedBase = ImageDecodeHelper.Load(baseImage.Content, out var format);

            Image overlay;
            try
            {
                // The overlay is loaded directly rather than through ImageDecodeHelper, so its
                // decode failures get their own message prefix.
                overlay = Image.Load(overlayImage.Content);
            }
            catch (Exception ex)
            {
                throw new SolneTorException(ErrorCodes.ImageDecodeFailed, $"IMAGE_WATERMARK_OVERLAY_DECODE_ERROR::{ex.Message}", ex);
            }

            using (overlay)
            {
                // ResizeMode.Max fits the overlay inside a Scale-by-Scale square and keeps its
                // aspect ratio, e.g. 400x200 with Scale 100 becomes 100x50. Zero or negative Scale
                // leaves the overlay at its size.
                if (options.Scale.HasValue && options.Scale > 0)
                {
                    overlay.Mutate(x => x.Resize(new ResizeOptions
                    {
                        Size = new SixLabors.ImageSharp.Size(options.Scale.Value, options.Scale.Value),
                        Mode = ResizeMode.Max
                    }));
                }

                // Location uses the overlay's size after any resize.
                Point location = ComputeLocation(options.Position, options.Margin, decodedBase.Width, decodedBase.Height, overlay.Width, overlay.Height);
                decodedBase.Mutate(x => x.DrawImage(overlay, location, options.Opacity));
            }

            using var output = new System.IO.MemoryStream();
            ImageDecodeHelper.SaveAs(decodedBase, output, format);

            return new ImageWatermarkResult(output.ToArray());
        }

        /// <summary>
        /// The name is trimmed and lowercased, and null means center. With a 1000x800 base, a
        /// 100x50 overlay and margin 10, bottomright gives (890, 740). Center ignores the margin
        /// and gives (450, 375).
        /// </summary>
        private static Point ComputeLocation(string position, int margin, int baseWidth, int baseHeight, int overlayWidth, int overlayHeight)
        {
            string key = (position ?? "center").Trim().ToLowerInvariant();
            return key switch
            {
                "topleft" => new Point(margin, margin),
                "topright" => new Point(baseWidth - overlayWidth - margin, margin),
                "bottomleft" => new Point(margin, baseHeight - overlayHeight - margin),
                "bottomright" => new Point(baseWidth - overlayWidth - margin, baseHeight - overlayHeight - margin),
                "center" => new Point((baseWidth - overlayWidth) / 2, (baseHeight - overlayHeight) / 2),
                _ => throw new SolneTorException(ErrorCodes.ImageInvalidWatermark, "IMAGE_WATERMARK_POSITION_INVALID::" + position + "!")
            };
        }
    }
}
