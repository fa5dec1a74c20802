/*
 * Record holding grayscale image bytes; record equality compares the array by reference, not by
 * contents.
 */
namespace SolneTor.Core.ImageUtils;

public sealed record ImageGrayscaleResult(byte[] Content);
