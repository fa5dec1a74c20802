/*
 * Holds optional signing metadata and a field name; each value may be null.
 */
namespace SolneTor.Core.Pdf;

public sealed record PdfSignOptions(
    string? Reason = null,
    string? Location = null,
    string? ContactInfo = null,
    string? FieldName = null
);
