using System.Collections.Generic;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Drawing;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Pptx.Internal
{
    // Tokens are found per paragraph rather than per run: a single token can
    // straddle several runs, so the paragraph's text is flattened before matching.
    internal static class PptxTemplateLexer
    {
        public static IReadOnlyList<PptxTemplateToken> FindTokens(Paragraph paragraph)
        {
            var map = PptxParagraphCharMap.Build(paragraph);
            var tokens = new List<PptxTemplateToken>();

            foreach (Match match in TemplateTokenGrammar.TokenPattern.Matches(map.Flattened))
            {
                // Group 1 (triple braces) or group 2 (double braces) holds the text between the
                // delimiters; trimming means padded and unpadded tokens classify the same way.
                var inner = (match.Groups[1].Success ? match.Groups[1] : match.Groups[2]).Value.Trim();
                var classified = TemplateTokenGrammar.Classify(match.Value, inner);
                // Offsets index into the flattened paragraph text rather than any single run; the
                // end offset is exclusive.
                tokens.Add(new PptxTemplateToken(classified.Kind, paragraph, match.Index, match.Index + match.Length,
                    classified.RawToken, classified.Path, classified.Format,
                    classified.ImageName, classified.ImageAttributes));
            }

            return tokens;
        }
    }
}
