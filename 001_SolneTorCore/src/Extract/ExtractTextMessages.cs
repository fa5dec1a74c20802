namespace SolneTor.Core.Extract;

/// <summary>
/// Messages of extract-text; PageSeparator joins the page texts into the full text.
/// </summary>
internal static class ExtractTextMessages
{
    public const string PdfRequired = "A PDF input is required.";
    public const string PdfReadFailed = "The PDF is encrypted and could not be read with the supplied password.";
    public const string PageSeparator = "\n";
}
