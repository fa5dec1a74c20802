namespace SolneTor.Core.Xlsx;

/// <summary>
/// Configuration options for XLSX template filling operations.
/// </summary>
public sealed record TemplateXlsxOptions(
    /// <summary>
    /// Culture code for formatting dates and numbers.
    /// </summary>
    string? Culture = null,
    /// <summary>
    /// Behavior on missing placeholders.
    /// </summary>
    string? OnMissing = "error",
    /// <summary>
    /// Output format.
    /// </summary>
    string? OutputFormat = null,
    /// <summary>
    /// PDF conformance level.
    /// </summary>
    string? PdfConformance = null
);
