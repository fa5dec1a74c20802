namespace SolneTor.Core.Pdf;

/// <summary>
/// Tokens expanded in watermark text, per page; {date} is written in DateFormat.
/// </summary>
public static class PdfWatermarkTokens
{
    public const string Date = "{date}";
    public const string DateFormat = "yyyy-MM-dd";
    public const string PageNumber = "{page}";
    public const string PageCount = "{pageCount}";
}
