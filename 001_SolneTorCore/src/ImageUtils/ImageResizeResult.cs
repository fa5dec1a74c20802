/*
 * Record holding resized bytes with their width and height; equality compares the byte array by
 * reference.
 */
namespace SolneTor.Core.ImageUtils;

public sealed record ImageResizeResult(byte[] Content, int Width, int Height);
