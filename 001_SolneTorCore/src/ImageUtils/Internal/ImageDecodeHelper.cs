using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.ImageUtils.Internal
{
    internal static class ImageDecodeHelper
    {
        /// <summary>
        /// Null and empty content are rejected up front so they are reported as bad requests, not
        /// decode errors.
        /// </summary>
        public static Image Load(byte[] content, out IImageFormat format)
        {
            if (content is null || content.Length == 0)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, "IMAGE_DECODE_EMPTY_INPUT");
            }

            try
            {
                return Image.Load(content, out format);
            }
            catch (Exception ex) when (ex is not SolneTorException)
            {
                throw new SolneTorException(ErrorCodes.ImageDecodeFailed, $"IMAGE_DECODE_ERROR::{ex.Message}", ex);
            }
        }

        public static void SaveAs(Image image, Stream stream, IImageFormat format)
        {
            // Quality is passed as null, so JPEG and WebP re-encode at the default of 75. A decoded
            // format with no output name here (TIFF, TGA, PBM) is written with its own encoder.
            IImageEncoder encoder;
            try
            {
                encoder = ImageFormatHelper.Resolve(format.Name, null).Encoder;
            }
            catch (SolneTorException)
            {
                encoder = Configuration.Default.ImageFormatsManager.FindEncoder(format);
            }
            image.Save(stream, encoder);
        }
    }
}
