namespace SolneTor.Core.Pptx.Internal;

/// <summary>
/// A parsed PPTX template token. We mirror the DOCX <c>TemplateToken</c> shape but translated into
/// OpenXml's Drawing namespace. Each token covers a contiguous run-of-runs range inside one paragraph
/// (a token cannot span multiple paragraphs).
/// </summary>
internal sealed record PptxTemplateToken(
    Templating.Internal.TemplateTokenKind Kind,
    DocumentFormat.OpenXml.Drawing.Paragraph Paragraph,
    int FlatStart,
    int FlatEnd,
    string RawToken,
    string? Path = null,
    string? Format = null,
    string? ImageName = null,
    IReadOnlyDictionary<string, string>? ImageAttributes = null);

/// <summary>
/// Shape-aware template node tree for the PPTX renderer.
/// </summary>
internal abstract record PptxTemplateNode;

/// <summary>
/// Leaf wrapping one parsed field token: a single placeholder confined to its token's paragraph
/// and character range.
/// </summary>
internal sealed record PptxFieldLeafNode(PptxTemplateToken Token) : PptxTemplateNode;
