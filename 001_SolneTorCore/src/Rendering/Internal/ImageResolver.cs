/*
 * Turns a Word inline drawing into an ImageItem by finding the blip's relationship id, resolving
 * it to an image part, reading the bytes, converting the EMU extent to points, and re-encoding
 * anything that isn't PNG or JPEG as PNG. Each failure records a warning and returns null instead
 * of throwing.
 */
using DocumentFormat.OpenXml.Packaging;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using OaBlip = DocumentFormat.OpenXml.Drawing.Blip;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Extracts an inline image run's embedded bytes and size. PDFsharp can't decode metafile
/// formats such as WMF/EMF, so any non-PNG/JPEG source is re-encoded through ImageSharp
/// before being handed to PDFsharp.
/// </summary>
internal static class ImageResolver
{
    public static ImageItem? TryResolve(Run run, Wordprocessing.Drawing drawing, RunStyle style, RenderWarnings warnings)
    {
        // Only inline drawings are handled; an anchored (floating) drawing has no Inline and is
        // skipped.
        var inline = drawing.Inline;
        if (inline is null)
        {
            warnings.AddOnce(RenderWarningCatalog.UnsupportedAnchoredImage);
            return null;
        }

        var blip = inline.Descendants<OaBlip>().FirstOrDefault();
        var relationshipId = blip?.Embed?.Value;
        if (string.IsNullOrEmpty(relationshipId))
        {
            warnings.AddOnce(RenderWarningCatalog.ImageShapeWithoutBlipReference);
            return null;
        }

        // The relationship id is local to the part that holds the run (body, header or footer), so
        // that part is found through the run's root element ancestor.
        var part = run.Ancestors<DocumentFormat.OpenXml.OpenXmlPartRootElement>().FirstOrDefault()?.OpenXmlPart;
        if (part is null || !part.TryGetPartById(relationshipId, out var target) || target is not ImagePart imagePart)
        {
            warnings.AddOnce("Image relationship '" + relationshipId + "' did not resolve to an image part; image skipped.");
            return null;
        }

        byte[] bytes;
        using (var stream = imagePart.GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read))
        using (var memoryStream = new System.IO.MemoryStream())
        {
            stream.CopyTo(memoryStream);
            bytes = memoryStream.ToArray();
        }

        var extent = inline.Extent;
        var widthPt = Units.EmuToPoints(extent?.Cx?.Value ?? 0);
        var heightPt = Units.EmuToPoints(extent?.Cy?.Value ?? 0);
        // A missing cx or cy falls back to 0 and is skipped here rather than drawn at zero size.
        if (widthPt <= 0 || heightPt <= 0)
        {
            warnings.AddOnce(RenderWarningCatalog.ImageWithoutExtentSkipped);
            return null;
        }

        // A decode failure for an unknown or corrupt format becomes a warning that names only the
        // exception type.
        try
        {
            var decodable = EnsurePdfSharpDecodable(bytes);
            return new ImageItem(style, decodable, widthPt, heightPt);
        }
        catch (Exception ex)
        {
            warnings.AddOnce("Image skipped: " + ex.GetType().Name + " while decoding.");
            return null;
        }
    }

    /// <summary>
    /// Re-encodes anything that isn't already a PNG/JPEG as PNG via ImageSharp so the drawing
    /// path only ever sees formats PDFsharp handles.
    /// </summary>
    private static byte[] EnsurePdfSharpDecodable(byte[] bytes)
    {
        // Only the first two signature bytes are checked, and input of four bytes or fewer never
        // counts as PNG or JPEG.
        bool isPng = bytes.Length > 4 && bytes[0] == 0x89 && bytes[1] == 0x50;
        bool isJpeg = bytes.Length > 4 && bytes[0] == 0xFF && bytes[1] == 0xD8;
        if (isPng || isJpeg) return bytes;

        using var image = SixLabors.ImageSharp.Image.Load(bytes);
        using var output = new System.IO.MemoryStream();
        image.Save(output, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        return output.ToArray();
    }
}
