// Stand-in for Syncfusion DocIO's WordDocument. What it does: loading FormatType.Html converts the
// HTML to DOCX at once with the small importer in HtmlToDocx.cs (paragraphs, headings, bold/italic/
// underline, breaks, lists, tables); loading FormatType.Docx just keeps the bytes. Save writes the
// DOCX bytes (FormatType.Docx only). What it doesn't do: no document object model, no layout, no
// other formats; FontSettings.SubstituteFont is never raised.
namespace Syncfusion.DocIO.DLS;

public sealed class WordDocument : IDisposable
{
    private readonly byte[] _docx;

    public WordDocument(Stream stream, FormatType formatType)
    {
        ArgumentNullException.ThrowIfNull(stream);
        switch (formatType)
        {
            case FormatType.Html:
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true))
                {
                    _docx = HtmlToDocx.Convert(reader.ReadToEnd());
                }
                break;
            case FormatType.Docx:
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    _docx = copy.ToArray();
                }
                break;
            default:
                throw new NotSupportedException($"Loading {formatType} is not supported by this Syncfusion stand-in.");
        }
    }

    public FontSettings FontSettings { get; } = new FontSettings();

    public void Save(Stream stream, FormatType formatType)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (formatType != FormatType.Docx)
        {
            throw new NotSupportedException($"Saving as {formatType} is not supported by this Syncfusion stand-in.");
        }
        stream.Write(_docx, 0, _docx.Length);
    }

    public void Dispose()
    {
    }
}
