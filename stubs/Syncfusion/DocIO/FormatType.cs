// Stand-in for Syncfusion DocIO's FormatType: only the two formats SolneTor uses. WordDocument
// reads Html (converted by the small HTML importer in HtmlToDocx.cs) and Docx (bytes kept as they
// are); it writes Docx only.
namespace Syncfusion.DocIO;

public enum FormatType
{
    Docx,
    Html,
}
