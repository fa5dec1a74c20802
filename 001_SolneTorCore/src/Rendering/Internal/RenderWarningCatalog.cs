namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Warnings the renderer reports once per render when it skips or approximates content.
/// </summary>
internal static class RenderWarningCatalog
{
    public const string UnsupportedAnchoredImage = "Anchored (floating) images are not supported; image skipped.";
    public const string ImageShapeWithoutBlipReference = "Image shape has no embedded picture reference; image skipped.";
    public const string ImageWithoutExtentSkipped = "Image has no size (extent); image skipped.";
    public const string WatermarkDrawn = "Header watermark drawn as semi-transparent diagonal text.";
}
