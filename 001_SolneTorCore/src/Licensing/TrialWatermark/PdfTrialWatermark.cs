using System;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;

namespace SolneTor.Core.Licensing.TrialWatermark;

/// <summary>
/// PDF diagonal stamp watermark for unlicensed/trial output.
/// Delegates to the existing PdfWatermarkOperation with diagonal, low-opacity text.
/// </summary>
public static class PdfTrialWatermark
{
    public const string WatermarkText = "SOLNETOR TRIAL";

    /// <summary>
    /// Applies a diagonal trial watermark to pdfBytes.
    /// Uses PdfWatermarkOperation with Opacity=0.35, Rotation=45°, FontSize=54.
    /// </summary>
    public static byte[] Apply(byte[] pdfBytes, DateTime nowUtc)
    {
        if (pdfBytes is null)
        {
            throw new ArgumentNullException(nameof(pdfBytes));
        }

        var fileInput = new FileInput("trial.pdf", pdfBytes);

        // Only text is stamped, with no image. The three positional values after ColorHex are passed
        // through unchanged, and nowUtc is forwarded to the operation.
        var options = new PdfWatermarkOptions(
            Text: WatermarkText,
            ImageContent: null,
            Anchor: WatermarkAnchor.Diagonal,
            Opacity: 0.35,
            RotationDegrees: 45.0,
            FontSize: 54.0,
            ColorHex: "#CC0000",
            24.0,
            null,
            null,
            nowUtc);

        // Only the output bytes are returned; the rest of the operation result is discarded.
        var result = PdfWatermarkOperation.Execute(fileInput, options);
        return result.Content;
    }
}
