namespace SolneTor.Core.TemplateFromRow;

/// <summary>
/// The caller's explicit per-request overrides. Every field is optional.
/// <para>
/// <c>PdfConformance</c> is the PDF-conformance setting, given as a string.
/// </para>
/// </summary>
public sealed record TemplateFromRowOptions(
    string? Culture = null,
    string OnMissing = "error",
    string? OutputFormat = null,
    string? FetchXml = null,
    bool IncludeProvenance = true,
    string? PdfConformance = null);
