/*
 * Record holding cropped image bytes; record equality compares the array by reference, not by
 * contents.
 */
namespace SolneTor.Core.ImageUtils;

public sealed record ImageCropResult(byte[] Content);
