using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SolneTor.Core.Barcodes;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils;
using SolneTor.Core.ZipUtil;
using SolneTor.Plugins.CustomApis;

namespace SolneTor.Tests;

public class ImageZipBarcodeEmailTests
{
    // 40x20 PNG: left quarter red, the rest blue.
    private static FileInput Png(int width = 40, int height = 20)
    {
        using var image = new Image<Rgba32>(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                image[x, y] = x < width / 4 ? new Rgba32(255, 0, 0) : new Rgba32(0, 0, 255);
        using var ms = new MemoryStream();
        image.SaveAsPng(ms);
        return new FileInput("a.png", ms.ToArray());
    }

    private static Image<Rgba32> Load(byte[] bytes) => Image.Load<Rgba32>(bytes);

    /// <summary>
    /// Returns the SolneTor error code; the test fails if no exception or another type is thrown.
    /// </summary>
    private static string Code(Action act) => Assert.Throws<SolneTorException>(act).Code;

    [Fact]
    public void Barcode_png_and_svg_carry_the_payload()
    {
        foreach (var type in new[] { "qr_code", "CODE_128" })
        {
            var png = BarcodeGenerateOperation.Execute("SOLNE-42", new BarcodeGenerateOptions(Type: type));
            Assert.Equal("image/png", png.ContentType);
            var read = BarcodeReadOperation.Execute(new FileInput("b.png", png.Content));
            // The reader reports the format upper-cased, so "qr_code" comes back as "QR_CODE".
            Assert.Equal(("SOLNE-42", type.ToUpperInvariant()), (read.Text, read.Format));
        }

        var svg = BarcodeGenerateOperation.Execute("SOLNE-42", new BarcodeGenerateOptions(Format: "svg"));
        Assert.Equal("image/svg+xml", svg.ContentType);
        Assert.Contains("<svg", Encoding.UTF8.GetString(svg.Content));

        // An image without a code stops at the hidden "not found" code and message.
        Assert.Throws<NotSupportedException>(() => BarcodeReadOperation.Execute(Png()));
    }

    [Fact]
    public void Barcode_plugins_run_unlicensed_and_round_trip()
    {
        // The payload goes in a JSON object; a lower-case type name is accepted.
        var made = PluginRun.Run(new BarcodeGeneratePlugin(), ("Data", "{\"payload\":\"INV-7\"}"), ("options", "{\"type\":\"code_128\",\"width\":400}"));
        Assert.Equal(("barcode.png", "image/png"), ((string)made["OutFileName"], (string)made["OutContentType"]));

        // The generated Base64 goes straight back in as the reader's input.
        var read = PluginRun.Run(new BarcodeReadPlugin(), ("fileName", "barcode.png"), ("fileContentBase64", (string)made["OutFileContent"]));
        var result = JsonDocument.Parse((string)read["Result"]).RootElement;
        Assert.Equal(("INV-7", "CODE_128"), (result.GetProperty("text").GetString(), result.GetProperty("format").GetString()));
    }

    [Fact]
    public void Gated_plugins_refuse_without_a_licence()
    {
        var png = Convert.ToBase64String(Png().Content);
        IPlugin[] gated =
        {
            new ImageResizePlugin(), new ImageCropPlugin(), new ImageRotateFlipPlugin(), new ImageGrayscalePlugin(),
            new ImageInfoPlugin(), new ImageConvertFormatPlugin(), new ImageCompressPlugin(), new ImageWatermarkPlugin(),
            new ZipCreatePlugin(), new ZipExtractPlugin(), new EmlParsePlugin(),
        };
        foreach (var plugin in gated)
        {
            // The same PNG inputs go to the zip and eml plugins too, and they still get the
            // licence code rather than a format error, so the licence check comes first.
            Assert.Equal(ErrorCodes.UtilityLicenseRequired, PluginRun.ErrorCode(plugin, ("fileName", "a.png"), ("fileContentBase64", png)));
        }
    }

    [Fact]
    public void Barcode_generate_maps_zxing_refusals_to_its_codes()
    {
        // EAN-13 takes digits only, so "12ab" is refused as a payload.
        Assert.Equal(ErrorCodes.BarcodeInvalidPayload, Code(() => BarcodeGenerateOperation.Execute("12ab", new BarcodeGenerateOptions(Type: "ean_13"))));
        // 5000 characters are too many for the default type.
        Assert.Equal(ErrorCodes.BarcodeInvalidPayload, Code(() => BarcodeGenerateOperation.Execute(new string('x', 5000), new BarcodeGenerateOptions())));
        Assert.Equal(ErrorCodes.BarcodeUnsupportedType, Code(() => BarcodeGenerateOperation.Execute("x", new BarcodeGenerateOptions(Type: "maxicode"))));
        // Only the full name "qr_code" is known; "qr" is an unsupported type.
        Assert.Equal(ErrorCodes.BarcodeUnsupportedType, Code(() => BarcodeGenerateOperation.Execute("x", new BarcodeGenerateOptions(Type: "qr"))));
        Assert.Equal(ErrorCodes.BarcodeUnsupportedFormat, Code(() => BarcodeGenerateOperation.Execute("x", new BarcodeGenerateOptions(Format: "gif"))));
    }

    [Fact]
    public void Zip_round_trips_two_files_and_rejects_empty_input()
    {
        var files = new[]
        {
            new FileInput("notes.txt", Encoding.UTF8.GetBytes("hello")),
            new FileInput("dir/data.bin", new byte[] { 1, 2, 3 }),
        };
        var zip = ZipCreateOperation.Execute(files);
        Assert.Equal(2, zip.FileCount);

        var outputs = ZipExtractOperation.Execute(new FileInput("archive.zip", zip.Content));
        // Entries come back in the order given, with the "dir/" path kept in the name.
        Assert.Equal(new[] { "notes.txt", "dir/data.bin" }, outputs.Select(o => o.FileName));
        Assert.Equal("hello", Encoding.UTF8.GetString(outputs[0].Content));
        Assert.Equal(new byte[] { 1, 2, 3 }, outputs[1].Content);
        // The content type follows the extension, and ".bin" gets application/octet-stream.
        Assert.Equal(new[] { "text/plain", "application/octet-stream" }, outputs.Select(o => o.ContentType));

        Assert.Equal(ErrorCodes.InvalidInput, Code(() => ZipCreateOperation.Execute(Array.Empty<FileInput>())));
        Assert.Equal(ErrorCodes.ZipInvalidArchive, Code(() => ZipExtractOperation.Execute(new FileInput("x.zip", new byte[] { 1, 2, 3 }))));
    }

    [Fact]
    public void Zip_extract_refuses_an_archive_of_directories_only()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms readable after the archive is disposed, which is when the zip is
        // written out.
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            archive.CreateEntry("empty/");
        // An archive that holds only a directory entry has no files, and it is refused as invalid
        // rather than giving an empty list.
        Assert.Equal(ErrorCodes.ZipInvalidArchive, Code(() => ZipExtractOperation.Execute(new FileInput("d.zip", ms.ToArray()))));
    }

    [Fact]
    public void Eml_parses_headers_bodies_and_decoded_attachment()
    {
        // X-Tag appears twice, to check which value Headers keeps.
        const string eml = "From: Ann <ann@example.com>\r\nTo: bob@example.com\r\nCc: cy@example.com\r\n"
            + "Subject: Report\r\nDate: Mon, 01 Jun 2026 10:00:00 +0000\r\nX-Tag: first\r\nX-Tag: second\r\n"
            + "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n"
            + "--b1\r\nContent-Type: multipart/alternative; boundary=\"b2\"\r\n\r\n"
            + "--b2\r\nContent-Type: text/plain\r\n\r\nPlain body\r\n"
            + "--b2\r\nContent-Type: text/html\r\n\r\n<p>Html body</p>\r\n--b2--\r\n"
            + "--b1\r\nContent-Type: text/csv\r\nContent-Disposition: attachment; filename=\"a.csv\"\r\n"
            + "Content-Transfer-Encoding: base64\r\n\r\nYSxiCjEsMg==\r\n--b1--\r\n";
        var parsed = EmlParseOperation.Execute(new FileInput("m.eml", Encoding.ASCII.GetBytes(eml)));

        Assert.Equal("Report", parsed.Subject);
        Assert.Contains("ann@example.com", parsed.From);
        Assert.Equal(new[] { "bob@example.com" }, parsed.To);
        Assert.Equal(new[] { "cy@example.com" }, parsed.Cc);
        Assert.Equal(new DateTimeOffset(2026, 6, 1, 10, 0, 0, TimeSpan.Zero), parsed.Date);
        Assert.Equal("Plain body", parsed.BodyText.Trim());
        Assert.Contains("<p>Html body</p>", parsed.BodyHtml);
        var attachment = Assert.Single(parsed.Attachments);
        // The attachment is decoded from its base64 transfer encoding before it is compared.
        Assert.Equal(("a.csv", "a,b\n1,2", "text/csv"), (attachment.FileName, Encoding.ASCII.GetString(attachment.Content), attachment.ContentType));
        // Header keys are lower-cased, and the first of the repeated values is kept.
        Assert.Equal("first", parsed.Headers["x-tag"]);

        // Empty input is refused as invalid EML.
        Assert.Equal(ErrorCodes.EmailInvalidEml, Code(() => EmlParseOperation.Execute(new FileInput("e.eml", Array.Empty<byte>()))));
    }

    [Fact]
    public void Resize_modes_pad_max_stretch_give_their_own_geometry()
    {
        var pad = ImageResizeOperation.Execute(Png(), new ImageResizeOptions(20, 20, "pad"));
        var max = ImageResizeOperation.Execute(Png(), new ImageResizeOptions(20, 20, "max"));
        var stretch = ImageResizeOperation.Execute(Png(), new ImageResizeOptions(20, 20, " Stretch "));
        var byDefault = ImageResizeOperation.Execute(Png(), new ImageResizeOptions(20, 20));

        // From 40x20 into 20x20: pad gives a 20x20 canvas, while max and the default keep the
        // aspect ratio at 20x10.
        Assert.Equal((20, 20), (pad.Width, pad.Height));
        Assert.Equal((20, 10), (max.Width, max.Height));
        Assert.Equal((20, 10), (byDefault.Width, byDefault.Height));
        using var padded = Load(pad.Content);
        // The 20x10 picture is centred, so rows 0–4 are letterbox rows.
        Assert.Equal(0, padded[10, 0].A); // letterbox rows stay transparent
        using var stretched = Load(stretch.Content);
        Assert.Equal((20, 20), (stretched.Width, stretched.Height));
        // The mode " Stretch " is trimmed and matched in any case. Halving the width leaves red in
        // columns 0–4, so (2,2) is red and (17,17) blue.
        Assert.Equal(new Rgba32(255, 0, 0), stretched[2, 2]); // whole width kept, not cropped to the middle
        Assert.Equal(new Rgba32(0, 0, 255), stretched[17, 17]);
    }

    [Fact]
    public void Resize_with_null_mode_stops_at_the_hidden_default()
    {
        Assert.Throws<NotSupportedException>(() => ImageResizeOperation.Execute(Png(), new ImageResizeOptions(20, 20, null!)));
    }

    [Fact]
    public void Crop_keeps_the_region_and_refuses_outside_bounds()
    {
        var crop = ImageCropOperation.Execute(Png(), new ImageCropOptions(5, 5, 10, 10));
        using var image = Load(crop.Content);
        Assert.Equal((10, 10), (image.Width, image.Height));
        // The crop starts at x = 5, so source columns 5–14 become columns 0–9: 0–4 red and 5–9
        // blue.
        Assert.Equal(new Rgba32(255, 0, 0), image[4, 0]);
        Assert.Equal(new Rgba32(0, 0, 255), image[5, 0]);

        // x 35 plus width 10 reaches 45, past the 40px image.
        Assert.Throws<NotSupportedException>(() => ImageCropOperation.Execute(Png(), new ImageCropOptions(35, 0, 10, 10)));
    }

    [Fact]
    public void RotateFlip_turns_before_flipping()
    {
        var turned = ImageRotateFlipOperation.Execute(Png(), new ImageRotateFlipOptions(90, FlipVertical: true));
        Assert.Equal((20, 40), (turned.Width, turned.Height));
        using var image = Load(turned.Content);
        Assert.Equal(new Rgba32(0, 0, 255), image[0, 0]); // 90° puts red on top; the vertical flip sends it to the bottom

        // Only right angles are accepted; 45 is refused.
        Assert.Equal(ErrorCodes.InvalidInput, Code(() => ImageRotateFlipOperation.Execute(Png(), new ImageRotateFlipOptions(45))));
    }

    [Fact]
    public void Grayscale_desaturates()
    {
        using var image = Load(ImageGrayscaleOperation.Execute(Png()).Content);
        var p = image[0, 0];
        // Pure red or blue turns into a grey above black.
        Assert.True(p.R == p.G && p.G == p.B && p.R > 0);
    }

    [Fact]
    public void Info_reports_size_format_and_alpha()
    {
        var info = ImageInfoOperation.Execute(Png());
        // The test PNG is Rgba32, so it reports 32 bits per pixel and an alpha channel.
        Assert.Equal(new ImageInfoResult(40, 20, "png", "image/png", 32, true), info);
    }

    [Fact]
    public void ConvertFormat_reencodes_and_rejects_unknown_formats()
    {
        // " JPG " is trimmed and taken as JPEG; 90 is the quality.
        var jpeg = ImageConvertFormatOperation.Execute(Png(), new ImageConvertFormatOptions(" JPG ", 90));
        Assert.Equal("image/jpeg", jpeg.ContentType);
        Assert.Equal("JPEG", Image.DetectFormat(jpeg.Content).Name);

        Assert.Equal(ErrorCodes.ImageUnsupportedFormat, Code(() => ImageConvertFormatOperation.Execute(Png(), new ImageConvertFormatOptions("tiff"))));
    }

    [Fact]
    public void Compress_shrinks_within_limits_and_never_enlarges()
    {
        var result = ImageCompressOperation.Execute(Png(), new ImageCompressOptions(MaxWidth: 10, MaxHeight: 100));
        using var image = Load(result.Content);
        // 40x20 within 10x100 scales by 0.25 to 10x5; the height limit does not bind.
        Assert.Equal((10, 5), (image.Width, image.Height));
        // Both sizes are byte lengths: the input PNG and the output.
        Assert.Equal((Png().Content.Length, result.Content.Length), (result.OriginalSize, result.CompressedSize));
    }

    [Fact]
    public void Watermark_places_overlay_at_the_corner_with_margin()
    {
        using var overlay = new Image<Rgba32>(4, 4, new Rgba32(0, 255, 0));
        using var ms = new MemoryStream();
        overlay.SaveAsPng(ms);
        var overlayInput = new FileInput("o.png", ms.ToArray());

        var result = ImageWatermarkOperation.Execute(Png(), overlayInput, new ImageWatermarkOptions("bottomRight", 1f, 2));
        using var image = Load(result.Content);
        // A 4px overlay with a 2px margin sits at x 34–37 and y 14–17, so (34,14) is green and
        // (38,18) in the margin stays blue.
        Assert.Equal(new Rgba32(0, 255, 0), image[34, 14]);
        Assert.Equal(new Rgba32(0, 0, 255), image[38, 18]);

        // An opacity of 1.5 is outside 0 to 1 and is refused.
        Assert.Equal(ErrorCodes.ImageInvalidWatermark, Code(() => ImageWatermarkOperation.Execute(Png(), overlayInput, new ImageWatermarkOptions(Opacity: 1.5f))));
    }
}
