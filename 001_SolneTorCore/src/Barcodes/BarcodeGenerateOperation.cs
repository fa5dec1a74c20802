using System;
using System.IO;
using System.Linq;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SolneTor.Core.Envelope;
using ZXing;
using ZXing.Common;

namespace SolneTor.Core.Barcodes
{
    public static class BarcodeGenerateOperation
    {
        public static BarcodeGenerateResult Execute(string payload, BarcodeGenerateOptions options)
        {
            // A null options object falls back to the record defaults: a 300 by 300 PNG QR code.
            options ??= new BarcodeGenerateOptions();

            // The match ignores case and surrounding spaces, and a null or blank Type is reported
            // as unsupported. A numeric string also parses, and a value ZXing cannot write is
            // sorted out in the ArgumentException handler.
            if (!Enum.TryParse(options.Type?.Trim(), true, out BarcodeFormat type))
            {
                throw new SolneTorException(ErrorCodes.BarcodeUnsupportedType, $"Barcode type '{options.Type}' is not supported.");
            }

            // A null Format means png; "SVG " with a trailing space is accepted as svg.
            string format = (options.Format ?? "png").Trim().ToLowerInvariant();
            if (format != "png" && format != "svg")
            {
                throw new SolneTorException(ErrorCodes.BarcodeUnsupportedFormat, $"Barcode format '{options.Format}' is not supported; use png or svg.");
            }

            var encoding = new EncodingOptions { Width = options.Width, Height = options.Height };
            // Margin is set only when given, so otherwise ZXing keeps its own quiet zone for the
            // type.
            if (options.Margin.HasValue)
            {
                encoding.Margin = options.Margin.Value;
            }

            try
            {
                if (format == "svg")
                {
                    var svg = new BarcodeWriterSvg { Format = type, Options = encoding }.Write(payload);
                    return new BarcodeGenerateResult(Encoding.UTF8.GetBytes(svg.Content), "image/svg+xml");
                }

                // ZXing renders BGRA pixels; ImageSharp wraps them and encodes the PNG.
                var pixelData = new BarcodeWriterPixelData { Format = type, Options = encoding }.Write(payload);
                // The image takes its size from pixelData, not from the requested Width and
                // Height.
                using (var image = Image.LoadPixelData<Bgra32>(pixelData.Pixels, pixelData.Width, pixelData.Height))
                using (var buffer = new MemoryStream())
                {
                    image.SaveAsPng(buffer);
                    return new BarcodeGenerateResult(buffer.ToArray(), "image/png");
                }
            }
            catch (ArgumentException ex)
            {
                // ZXing raises ArgumentException both for a type it cannot write and for contents
                // the type cannot carry.
                string code = MultiFormatWriter.SupportedWriters.Contains(type)
                    ? ErrorCodes.BarcodeInvalidPayload
                    : ErrorCodes.BarcodeUnsupportedType;
                // ZXing's message is passed on, and the original exception is kept as the inner
                // exception.
                throw new SolneTorException(code, ex.Message, ex);
            }
            catch (WriterException ex)
            {
                // Contents too long for the symbology's capacity.
                throw new SolneTorException(ErrorCodes.BarcodeInvalidPayload, ex.Message, ex);
            }
        }
    }
}
