/*
 * Declares a positional record that carries one byte array as its content.
 */
namespace SolneTor.Core.Pdf;

/// <summary>
/// Record equality compares this array by reference, not by its bytes.
/// </summary>
public sealed record PdfUnlockResult(byte[] Content);
