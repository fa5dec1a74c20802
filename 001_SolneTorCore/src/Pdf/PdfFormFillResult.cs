namespace SolneTor.Core.Pdf;

/// <summary>
/// Resultado del llenado de formularios AcroForm en un PDF.
/// Contiene el PDF resultante.
/// </summary>
public sealed record PdfFormFillResult
{
    /// <summary>
    /// Bytes del PDF con los campos AcroForm llenados.
    /// </summary>
    public byte[] Content { get; init; }

    /// <summary>
    /// Inicializa una nueva instancia del resultado.
    /// </summary>
    /// <param name="Content">PDF resultante con campos llenados.</param>
    public PdfFormFillResult(byte[] Content)
    {
        // Stores the array reference, not a copy, so record equality compares references and later
        // writes to the array show here.
        this.Content = Content;
    }

    /// <summary>
    /// Descompone el resultado en sus componentes.
    /// </summary>
    /// <param name="Content">PDF resultante con campos llenados.</param>
    public void Deconstruct(out byte[] Content)
    {
        // The out parameter shadows the property, so "this." is required.
        Content = this.Content;
    }
}
