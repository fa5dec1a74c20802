namespace SolneTor.Core.Templating.Internal;

/// <summary>A field or aggregate token outside any block; Token keeps its raw text and position.</summary>
internal sealed record FieldLeafNode(TemplateToken Token) : TemplateNode;

/// <summary>
/// An each, if or unless block: OpenKind is the kind of its open token, and OpenToken and CloseToken
/// are its matching tags.
/// </summary>
internal sealed record BlockNode(TemplateTokenKind OpenKind, TemplateToken OpenToken, TemplateToken CloseToken) : TemplateNode;

/// <summary>An image token outside any block, such as <c>{{image logo}}</c>.</summary>
internal sealed record ImageLeafNode(TemplateToken Token) : TemplateNode;

/// <summary>Base of the top-level nodes a template region parses into.</summary>
internal abstract record TemplateNode;
