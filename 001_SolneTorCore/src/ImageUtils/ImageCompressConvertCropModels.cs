/*
 * Immutable records that carry the settings and outputs for image compression, format conversion
 * and cropping.
 */
namespace SolneTor.Core.ImageUtils;

/// <summary>
/// When omitted, Quality defaults to 75 and both size limits default to null.
/// </summary>
public sealed record ImageCompressOptions(
    int Quality = 75,
    int? MaxWidth = null,
    int? MaxHeight = null);

public sealed record ImageCompressResult(
    byte[] Content,
    int OriginalSize,
    int CompressedSize);

public sealed record ImageConvertFormatOptions(string Format, int? Quality = null);

public sealed record ImageConvertFormatResult(byte[] Content, string ContentType);

public sealed record ImageCropOptions(int X, int Y, int Width, int Height);
