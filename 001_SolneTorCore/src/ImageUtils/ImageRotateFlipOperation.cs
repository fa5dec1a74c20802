/*
 * Rotates an image by a right angle and optionally flips it. The image is decoded and re-encoded
 * through ImageDecodeHelper, so the output keeps its source format, and the new bytes are returned
 * with the final dimensions.
 */
using System.IO;
using SixLabors.ImageSharp.Processing;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils.Internal;

namespace SolneTor.Core.ImageUtils
{
    public static class ImageRotateFlipOperation
    {
        public static ImageRotateFlipResult Execute(FileInput input, ImageRotateFlipOptions options)
        {
            if (input is null)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, "IMAGE_ROTATEFLIP_REQUIRES_INPUT");
            }

            if (options is null)
            {
                // Null options mean no rotation and no flip, but the image is still decoded and
                // re-encoded.
                options = new ImageRotateFlipOptions(0, false, false);
            }

            // Only 0, 90, 180 and 270 are accepted, so values such as -90 or 360 throw.
            RotateMode rotateMode = options.RotateDegrees switch
            {
                0 => RotateMode.None,
                90 => RotateMode.Rotate90,
                180 => RotateMode.Rotate180,
                270 => RotateMode.Rotate270,
                _ => throw new SolneTorException(ErrorCodes.InvalidInput, $"IMAGE_ROTATEFLIP_ROTATE_INVALID::{options.RotateDegrees}")
            };

            using var image = ImageDecodeHelper.Load(input.Content, out var format);
            // Steps run in one Mutate in a fixed order: rotate, then horizontal flip, then
            // vertical flip.
            image.Mutate(x =>
            {
                if (rotateMode != RotateMode.None)
                {
                    x.Rotate(rotateMode);
                }

                if (options.FlipHorizontal)
                {
                    x.Flip(FlipMode.Horizontal);
                }

                if (options.FlipVertical)
                {
                    x.Flip(FlipMode.Vertical);
                }
            });

            using var output = new MemoryStream();
            ImageDecodeHelper.SaveAs(image, output, format);

            // Dimensions are read after the mutation, so a 90 or 270 rotation swaps them, e.g.
            // 800x600 becomes 600x800.
            return new ImageRotateFlipResult(output.ToArray(), image.Width, image.Height);
        }
    }
}
