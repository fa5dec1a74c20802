namespace SolneTor.Core.Barcodes;

/// <summary>
/// The complete image file, with ContentType "image/png" or "image/svg+xml".
/// </summary>
public sealed record BarcodeGenerateResult(byte[] Content, string ContentType);
