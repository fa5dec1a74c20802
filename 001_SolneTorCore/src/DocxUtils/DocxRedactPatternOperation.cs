/*
 * Redacts every regex match in a Word document's text by replacing it with an equal-length run of
 * one character. The pattern is compiled once, and a matcher turns each match into a span for
 * DocxRunReplacer, which edits the document and reports how many replacements it made. The input
 * bytes are copied into memory, edited there, and returned with that count.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using SolneTor.Core.DocxUtils.Internal;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DocxUtils
{
    public static class DocxRedactPatternOperation
    {
        public static DocxRedactPatternResult Execute(FileInput input, DocxRedactPatternOptions options)
        {
            if (input == null) throw new SolneTorException(ErrorCodes.InvalidInput, Messages.DocxRedactPatternInputRequired);
            if (options == null) throw new SolneTorException(ErrorCodes.InvalidInput, Messages.DocxRedactPatternOptionsRequired);

            var regex = DocxRegexHelper.Build(options.Pattern, options.IgnoreCase, options.TimeoutMs);
            char redactChar = options.RedactChar;

            // Each replacement string repeats RedactChar for the match's length, so "12345" with
            // '*' becomes "*****" and the text keeps its length.
            Func<string, System.Collections.Generic.IReadOnlyList<DocxRunReplacer.MatchSpan>> matcher = (string text) =>
            {
                try
                {
                    // ToList forces every match to be found inside this try, so a regex timeout is
                    // caught here and rethrown as TextRegexTimeout.
                    return regex.Matches(text)
                        .Cast<Match>()
                        .Select(m => new DocxRunReplacer.MatchSpan(m.Index, m.Length, new string(redactChar, m.Length)))
                        .ToList();
                }
                catch (RegexMatchTimeoutException rex)
                {
                    throw new SolneTorException(ErrorCodes.TextRegexTimeout, string.Format(Messages.DocxRegexTimeout, options.TimeoutMs), rex);
                }
            };

            using (var stream = new MemoryStream())
            {
                stream.Write(input.Content, 0, input.Content.Length);
                // Rewinding is required because Write leaves the position at the end, and Open
                // must read the package from its start.
                stream.Position = 0L;

                int replacements;
                using (var document = WordprocessingDocument.Open(stream, isEditable: true))
                {
                    replacements = DocxRunReplacer.ReplaceInDocument(document, matcher);
                }

                // This runs after the using block because disposing the document saves the edits
                // into the stream; read earlier, it would hold the unedited package.
                byte[] output = stream.ToArray();
                return new DocxRedactPatternResult(output, replacements);
            }
        }
    }
}
