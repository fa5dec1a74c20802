namespace SolneTor.Core.Pdf;

/// <summary>
/// Resultado de una operación de fusión de múltiples PDFs.
/// </summary>
/// <param name="Content">Bytes del PDF resultante fusionado.</param>
/// <param name="PageCount">Número total de páginas del PDF fusionado.</param>
public sealed record PdfMergeResult(byte[] Content, int PageCount);
