/*
 * Crops a decoded image to a caller-given rectangle and re-encodes it in the format it was read
 * from, returning the new bytes. Null input or options, or a region not lying wholly inside the
 * image, raise a SolneTorException before any pixel is changed.
 */
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Processing;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils.Internal;

namespace SolneTor.Core.ImageUtils
{
    /// <summary>
    /// The image-crop operation: the image is re-encoded in the same format it
    /// was decoded from. Invalid input or an out-of-bounds region raises a
    /// <see cref="SolneTorException"/>.
    /// </summary>
    public static class ImageCropOperation
    {
        private const string InvalidInputCode = "invalid_input";

        public static ImageCropResult Execute(FileInput input, ImageCropOptions options)
        {
            if (input == null) throw new SolneTorException(InvalidInputCode, SolneTor.Core.MessageB64.S("imquPIWx3SCFvTfnjIwg4oatIOaXoOaViOeahOWbvueJh+i+k+WFpQ=="));
            if (options == null) throw new SolneTorException(InvalidInputCode, SolneTor.Core.MessageB64.S("566W6YGT5Y+C5pWw5Li656m6"));
            IImageFormat format;
            using (var image = ImageDecodeHelper.Load(input.Content, out format))
            {
                // Width and height must be positive and the rectangle must fit inside the image,
                // though it may touch the right or bottom edge. Example: a 100×80 image with X=60
                // and Width=40 passes, since 60+40=100, but Width=50 gives 110 > 100 and throws.
                if (options.Width <= 0 || options.Height <= 0
                    || options.X < 0 || options.Y < 0
                    || options.X + options.Width > image.Width
                    || options.Y + options.Height > image.Height)
                    throw new SolneTorException(SolneTor.Core.MessageB64.S("6KOB5Ymq5Yy65Z+f6Laa55WM77yI6KW/5bem5LiK6KeS6buY6K6k5Li6IDDvvIzlrr3kuLrlm77niYfpq5jluqbvvInotoXlh7rlm77niYfojIPlm7Q="), string.Format(SolneTor.Core.MessageB64.S("6KOB5Ymq5Yy65Z+f77yIeD17MCx5PXswLHdpZHRoPXsxLGhlaWdodD17Mn3vvInotoXlh7rlm77niYfojIPlm7QoeyEzfcOXeyE0fSk="), options.X, options.Y, options.Width, options.Height, image.Width, image.Height));
                // Mutate changes the loaded image in place, so the save below writes the cropped
                // pixels.
                image.Mutate(x => x.Crop(new Rectangle(options.X, options.Y, options.Width, options.Height)));
                using (var ms = new MemoryStream())
                {
                    ImageDecodeHelper.SaveAs(image, ms, format);
                    return new ImageCropResult(ms.ToArray());
                }
            }
        }
    }
}
