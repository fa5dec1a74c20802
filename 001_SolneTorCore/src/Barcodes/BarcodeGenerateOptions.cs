namespace SolneTor.Core.Barcodes;

/// <summary>
/// Type is a ZXing symbology name, case-insensitive (e.g. "qr_code", "code_128"); Format is "png"
/// or "svg". Width and Height are pixels; a null Margin keeps ZXing's quiet zone for the type.
/// </summary>
public sealed record BarcodeGenerateOptions(
    string Type = "qr_code",
    string Format = "png",
    int Width = 300,
    int Height = 300,
    int? Margin = null);
