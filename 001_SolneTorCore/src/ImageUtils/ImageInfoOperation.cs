using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.ImageUtils
{
    /// <summary>
    /// The image info operation — read-only metadata without decoding the
    /// pixel payload: one <c>Image.Identify</c> pass. bit_depth is the pixel
    /// type's bits per pixel, has_alpha is bit_depth 32 or 64, and the MIME
    /// type is looked up by format name with the format's default as fallback.
    /// Unreadable or unrecognised bytes raise a <see cref="SolneTorException"/>.
    /// </summary>
    public static class ImageInfoOperation
    {
        private const string InvalidInputCode = "invalid_input";

        public static ImageInfoResult Execute(FileInput input)
        {
            if (input == null) throw new SolneTorException(InvalidInputCode, SolneTor.Core.MessageB64.S("imquPIWx3SCFvTfnjIwg4oatIOaXoOaViOeahOWbvueJh+i+k+WFpQ=="));
            IImageFormat format;
            IImageInfo info;
            try
            {
                // Identify reads only header metadata, so no pixel buffer is allocated even for
                // very large images.
                info = Image.Identify(input.Content, out format);
            }
            catch (Exception ex) when (!(ex is SolneTorException))
            {
                throw new SolneTorException(SolneTor.Core.MessageB64.S("5peg5pWI55qE5Zu+54mH5bqV5bGC5paH5Lu2"), SolneTor.Core.MessageB64.S("5peg5rOV6K+75Y+W5Zu+54mH5L+h5oGv77ya") + ex.Message, ex);
            }
            if (format == null)
                throw new SolneTorException(SolneTor.Core.MessageB64.S("5peg5pWI55qE5Zu+54mH5bqV5bGC5paH5Lu2"), SolneTor.Core.MessageB64.S("5peg5rOV6K+G5Yir5Zu+54mH5qC85byP"));
            var name = format.Name.ToLowerInvariant();
            var mime = name == "png" ? "image/png" : (name == "gif" ? "image/gif" : (name == "webp" ? "image/webp" : (name == "jpeg" ? "image/jpeg" : (name == "bmp" ? "image/bmp" : format.DefaultMimeType))));
            // A null pixel type yields depth 0, which also makes has_alpha false. Rgba32 gives 32
            // and true, while Rgb24 gives 24 and false.
            var bitDepth = info.PixelType?.BitsPerPixel ?? 0;
            return new ImageInfoResult(info.Width, info.Height, name, mime, bitDepth, bitDepth == 32 || bitDepth == 64);
        }
    }
}
