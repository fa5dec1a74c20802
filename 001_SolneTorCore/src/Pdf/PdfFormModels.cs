using System.Collections.Generic;

namespace SolneTor.Core.Pdf
{
    /// <summary>
    /// Result of a PDF form extraction (AcroForm fields).
    /// </summary>
    public sealed record PdfFormExtractResult(
        IReadOnlyDictionary<string, string> TextFields,
        IReadOnlyDictionary<string, bool> CheckboxFields);

    /// <summary>
    /// Input options for filling PDF form fields.
    /// </summary>
    public sealed record PdfFormFillOptions(
        IReadOnlyDictionary<string, string>? TextFields = null,
        IReadOnlyDictionary<string, bool>? CheckboxFields = null);

    /// <summary>
    /// Result of a PDF flattening operation.
    /// </summary>
    public sealed record PdfFlattenResult(
        byte[] Content,
        int PageCount);
}
