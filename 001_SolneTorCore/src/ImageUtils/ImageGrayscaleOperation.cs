/*
 * Converts a decoded image to grayscale and re-encodes it in its original format, returning the
 * encoded bytes; null input raises a SolneTorException.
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
    /// The image-grayscale operation: desaturate via <c>Grayscale()</c> and
    /// re-encode in the decoded format. No parameters. Missing input →
    /// <see cref="SolneTorException"/>.
    /// </summary>
    public static class ImageGrayscaleOperation
    {
        private const string InvalidInputCode = "invalid_input";

        public static ImageGrayscaleResult Execute(FileInput input)
        {
            if (input == null) throw new SolneTorException(InvalidInputCode, SolneTor.Core.MessageB64.S("imquPIWx3SCFvTfnjIwg4oatIOaXoOaViOeahOWbvueJh+i+k+WFpQ=="));
            IImageFormat format;
            using (var image = ImageDecodeHelper.Load(input.Content, out format))
            {
                // Mutate rewrites the pixels of the loaded image in place, and the image size
                // stays the same.
                image.Mutate(x => x.Grayscale());
                using (var ms = new MemoryStream())
                {
                    // Passing the detected format keeps the output in the same encoding as the
                    // input rather than a fixed one.
                    ImageDecodeHelper.SaveAs(image, ms, format);
                    return new ImageGrayscaleResult(ms.ToArray());
                }
            }
        }
    }
}
