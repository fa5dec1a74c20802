/*
 * Resizes a decoded image to a requested width and/or height under one of three fit modes and
 * re-encodes it in its original format. The image is loaded before the mode is checked, so
 * undecodable bytes fail ahead of a bad mode name. The result carries the encoded bytes and the
 * final pixel size.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Processing;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils.Internal;

namespace SolneTor.Core.ImageUtils
{
    /// <summary>
    /// The image-resize operation: load the image, <c>Mutate(Resize(width,
    /// height, mode))</c> and re-encode in the decoded format. The mode name
    /// selects one of three resize modes; any other name is rejected.
    /// </summary>
    public static class ImageResizeOperation
    {
        private const string InvalidInputCode = "invalid_input";

        public static ImageResizeResult Execute(FileInput input, ImageResizeOptions options)
        {
            if (input == null) throw new SolneTorException(InvalidInputCode, SolneTor.Core.MessageB64.S("imquPIWx3SCFvTfnjIwg4oatIOaXoOaViOeahOWbvueJh+i+k+WFpQ=="));
            // At least one of Width and Height must be set, and a missing options object counts as
            // neither being set.
            if (options == null || (options.Width == null && options.Height == null))
                throw new SolneTorException(InvalidInputCode, SolneTor.Core.MessageB64.S("566W6YGT5a2X5q615LiN6IO95YWo6Zmk5LiN5o+Q5L6bd2lkdGgvaGVpZ2h0"));
            IImageFormat format;
            using (var image = ImageDecodeHelper.Load(input.Content, out format))
            {
                // A null mode falls back to a built-in default. The name is trimmed and
                // lower-cased, so " Max " selects Max.
                var normalizedMode = (options.Mode ?? SolneTor.Core.MessageB64.S("cGFk")).Trim().ToLowerInvariant();
                ResizeMode resizeMode;
                switch (normalizedMode)
                {
                    case "pad":
                        resizeMode = ResizeMode.Pad;
                        break;
                    case "max":
                        resizeMode = ResizeMode.Max;
                        break;
                    case "stretch":
                        resizeMode = ResizeMode.Stretch;
                        break;
                    default:
                        throw new SolneTorException(InvalidInputCode, SolneTor.Core.MessageB64.S("577l5pWI5Lit55qE5Zu+54mH57yp5pS+5Y+C5pWwIA==") + options.Mode + SolneTor.Core.MessageB64.S("44CCaS5p2pIHBhZCAvbWF4IC9zdHJldGNoIA=="));
                }
                // An unset dimension is passed as 0, which ImageSharp fills from the other side to
                // keep the aspect ratio.
                image.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(options.Width ?? 0, options.Height ?? 0), Mode = resizeMode }));
                using (var ms = new MemoryStream())
                {
                    ImageDecodeHelper.SaveAs(image, ms, format);
                    // Width and height are read after Mutate, so they give the real output size,
                    // which under Max can be smaller than requested.
                    return new ImageResizeResult(ms.ToArray(), image.Width, image.Height);
                }
            }
        }
    }
}
