namespace SolneTor.Core.ImageUtils
{
    /// <summary>Options describing how to render a single-image watermark.</summary>
    public sealed record ImageWatermarkOptions(
        string Position = "center",
        float Opacity = 1f,
        int Margin = 10,
        int? Scale = null);

    /// <summary>Result of a stamping operation.</summary>
    public sealed record ImageWatermarkResult(byte[] Content);
}
