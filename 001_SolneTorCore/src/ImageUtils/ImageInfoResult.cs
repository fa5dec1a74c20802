/*
 * Record holding image width, height, format and content-type strings, bit depth, and whether
 * alpha is present.
 */
namespace SolneTor.Core.ImageUtils;

public sealed record ImageInfoResult(int Width, int Height, string Format, string ContentType, int BitsPerPixel, bool HasAlpha);
