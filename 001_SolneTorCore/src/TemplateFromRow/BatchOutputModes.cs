namespace SolneTor.Core.TemplateFromRow;

/// <summary>
/// Batch output values after trimming and lower-casing: one ZIP of the row documents, or the
/// row PDFs merged into one PDF.
/// </summary>
internal static class BatchOutputModes
{
    public const string Zip = "zip";
    public const string MergedPdf = "pdf";
}
