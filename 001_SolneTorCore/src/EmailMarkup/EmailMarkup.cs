/*
 * Immutable records carry the options and results for Markdown-to-HTML and HTML-to-text
 * conversion.
 */
using HtmlAgilityPack;
using Markdig;

namespace SolneTor.Core.EmailMarkup
{
    public sealed record MarkdownToHtmlOptions(bool UseAdvancedExtensions = true);
    public sealed record MarkdownToHtmlResult(string Html);
    public sealed record HtmlToTextResult(string Text);
}
