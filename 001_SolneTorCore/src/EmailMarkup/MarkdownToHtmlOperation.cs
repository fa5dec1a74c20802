/*
 * Renders a Markdown string to HTML with a Markdig pipeline built anew on every call. Markdig's
 * advanced extensions are added when the options ask for them.
 */
using Markdig;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.EmailMarkup
{
    /// <summary>Converts Markdown to HTML via Markdig. No file I/O.</summary>
    public static class MarkdownToHtmlOperation
    {
        public static MarkdownToHtmlResult Execute(string markdown, MarkdownToHtmlOptions options = null)
        {
            if (markdown == null)
                throw new SolneTorException(ErrorCodes.InvalidInput, ErrorMessages.MarkdownRequired);
            // Omitted options are replaced by MarkdownToHtmlOptions constructed with true.
            if (options == null)
                options = new MarkdownToHtmlOptions(true);
            var builder = new MarkdownPipelineBuilder();
            if (options.UseAdvancedExtensions)
                builder = builder.UseAdvancedExtensions();
            var pipeline = builder.Build();
            // The pipeline is not cached, so each call pays for building it.
            return new MarkdownToHtmlResult(Markdown.ToHtml(markdown, pipeline));
        }
    }
}
