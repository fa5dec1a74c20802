/*
 * Reads one barcode from an uploaded image file. The bytes are loaded with ImageSharp as RGBA
 * pixels, copied into a flat buffer and passed to ZXing. The decoded text and format name are
 * returned as a BarcodeReadResult. Null input, an image that cannot be loaded, or an image with no
 * readable barcode each throw SolneTorException.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SolneTor.Core.Envelope;
using ZXing;

namespace SolneTor.Core.Barcodes
{
    public static class BarcodeReadOperation
    {
        public static BarcodeReadResult Execute(FileInput? input)
        {
            if (input is null)
            {
                throw new SolneTorException(errmsg.s(14), errmsg.s(15));
            }

            Image<Rgba32> image;
            // Only loading is wrapped, so a corrupt or unsupported image becomes a
            // SolneTorException with the cause attached. Decoding failures below are not wrapped
            // this way.
            try
            {
                using (var imageStream = new MemoryStream(input.Content))
                {
                    image = Image.Load<Rgba32>(imageStream);
                }
            }
            catch (Exception ex)
            {
                throw new SolneTorException(errmsg.s(16), errmsg.s(17), ex);
            }

            using (image)
            {
                var reader = new BarcodeReaderGeneric();
                // Four bytes per pixel matches Rgba32 and the RGBA32 format given to Decode, so a
                // 100x50 image needs 20000 bytes.
                var pixels = new byte[image.Width * image.Height * 4];
                image.CopyPixelDataTo(pixels);
                var result = reader.Decode(pixels, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
                // ZXing returns null when no barcode is found, and that case is raised as an error
                // rather than returned.
                if (result is null)
                {
                    throw new SolneTorException(errmsg.s(18), errmsg.s(19));
                }

                return new BarcodeReadResult(result.Text, result.BarcodeFormat.ToString());
            }
        }
    }
}
