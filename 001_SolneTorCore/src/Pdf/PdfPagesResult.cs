namespace SolneTor.Core.Pdf;

/// <summary>
/// Resultado de una operación de documento PDF con páginas.
/// </summary>
/// <param name="Content">Bytes del PDF resultante.</param>
/// <param name="PageCount">Número de páginas en el PDF.</param>
public sealed record PdfPagesResult(byte[] Content, int PageCount);
