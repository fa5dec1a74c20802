/*
 * Holds optional split settings, a Ranges string and an EveryN count, both nullable.
 */
namespace SolneTor.Core.Pdf;

public sealed record PdfSplitOptions(
    string? Ranges = null,
    int? EveryN = null
);
