/*
 * Record holding rotation degrees and horizontal or vertical flip flags; each defaults to zero or
 * false, so callers may omit any of them.
 */
namespace SolneTor.Core.ImageUtils;

public sealed record ImageRotateFlipOptions(int RotateDegrees = 0, bool FlipHorizontal = false, bool FlipVertical = false);
