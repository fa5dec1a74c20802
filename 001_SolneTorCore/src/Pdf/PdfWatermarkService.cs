/*
 * Declares two immutable records: one holds optional watermark settings with defaults, the other
 * pairs a byte array with a page count.
 */
using System;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Every parameter has a default, so callers set only what they need; text, image bytes, image
/// sizes and Now default to null.
/// </summary>
public sealed record PdfWatermarkOptions(
    string? Text = null,
    byte[]? ImageContent = null,
    WatermarkAnchor Anchor = WatermarkAnchor.MiddleCenter,
    double Opacity = 0.3,
    double RotationDegrees = 0,
    double FontSize = 24,
    string ColorHex = "#FF0000",
    double MarginPoints = 24,
    double? ImageWidthPoints = null,
    double? ImageHeightPoints = null,
    DateTime? Now = null);

public sealed record PdfWatermarkResult(byte[] Content, int PageCount);
