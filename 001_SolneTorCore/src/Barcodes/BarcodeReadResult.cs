/*
 * Carries one decoded barcode's text and its format name as an immutable value.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;
using ZXing.Multi;

namespace SolneTor.Core.Barcodes;

/// <summary>
/// Being a record, two results with equal text and format compare equal.
/// </summary>
public sealed record BarcodeReadResult(string Text, string Format);
