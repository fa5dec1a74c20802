namespace SolneTor.Core.Pdf;

/// <summary>
/// Opciones para establecer metadatos de un documento PDF.
/// </summary>
public sealed record PdfMetadataSetOptions(
    string? Title = null,
    string? Author = null,
    string? Subject = null,
    string? Keywords = null);
