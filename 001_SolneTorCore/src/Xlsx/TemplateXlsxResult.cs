namespace SolneTor.Core.Xlsx;

/// <summary>
/// Result of filling an XLSX template with data.
/// </summary>
public sealed record TemplateXlsxResult(
    /// <summary>
    /// The resulting document as binary content.
    /// </summary>
    byte[] Content
);
