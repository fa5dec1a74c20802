namespace SolneTor.Core.Pdf;

/// <summary>
/// Resultado de la operación de establecer metadatos en un PDF.
/// </summary>
/// <param name="Content">Bytes del PDF con los metadatos actualizados.</param>
public sealed record PdfMetadataSetResult(byte[] Content);
