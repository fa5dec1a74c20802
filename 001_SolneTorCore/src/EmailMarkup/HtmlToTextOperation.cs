/*
 * Parses an HTML string with HtmlAgilityPack and returns the plain text that HtmlTextWalker
 * produces from it.
 */
using HtmlAgilityPack;
using SolneTor.Core.EmailMarkup.Internal;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.EmailMarkup
{
    /// <summary>Strips HTML to plain text. No file I/O.</summary>
    public static class HtmlToTextOperation
    {
        public static HtmlToTextResult Execute(string html)
        {
            // Only null is rejected; an empty string parses to an empty document and yields empty
            // text.
            if (html == null)
                throw new SolneTorException(ErrorCodes.InvalidInput, ErrorMessages.HtmlRequired);
            var document = new HtmlDocument();
            document.LoadHtml(html);
            return new HtmlToTextResult(HtmlTextWalker.ToPlainText(document));
        }
    }
}
