/*
 * Immutable PPTX template options; every value is optional, and OnMissing defaults to "error".
 */
namespace SolneTor.Core.Pptx;

public sealed record TemplatePptxOptions(
    string? Culture = null,
    string OnMissing = "error",
    string? OutputFormat = null,
    string? PdfConformance = null);
