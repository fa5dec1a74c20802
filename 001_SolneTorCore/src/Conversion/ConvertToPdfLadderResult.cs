namespace SolneTor.Core.Conversion
{
    /// <summary>
    /// The PDF from the first rung that succeeded, that rung's name and the PDF's page count.
    /// </summary>
    public sealed record ConvertToPdfLadderResult(byte[] PdfBytes, string Engine, int Pages);
}
