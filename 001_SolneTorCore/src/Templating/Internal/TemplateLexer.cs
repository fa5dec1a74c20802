using System.Collections.Generic;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Templating.Internal;

// Turns one paragraph into the template tokens it carries: maps the
// paragraph's text-bearing elements to one concatenated character sequence
// plus a per-character index (ParagraphCharMap), then finds every
// {<name>}, {<name>:<format>} and {image ...} token in that sequence. A
// token may span several runs of the same paragraph (Word splits identical
// spellchecked runs). Each found token knows its
// paragraph and flat offsets for the later in-place replacement/
// removal. Block tags ({#each}/{#if}/{#unless} and their closing
// counterparts) lex as their own TemplateToken kinds.
internal static class TemplateLexer
{
    public static IReadOnlyList<TemplateToken> FindTokens(Paragraph paragraph)
    {
        var map = ParagraphCharMap.Build(paragraph);
        string flattened = map.Flattened;
        var tokens = new List<TemplateToken>();

        foreach (System.Text.RegularExpressions.Match match
            in TemplateTokenGrammar.TokenPattern.Matches(flattened))
        {
            string trimmed = (match.Groups[1].Success ? match.Groups[1] : match.Groups[2]).Value.Trim();
            // The raw match and the trimmed inner text are both passed, so spaces inside braces
            // such as "{ name }" do not change the classification.
            ParsedToken parsed = TemplateTokenGrammar.Classify(match.Value, trimmed);

            tokens.Add(new TemplateToken(
                parsed.Kind,
                paragraph,
                match.Index,
                match.Index + match.Length,
                parsed.RawToken,
                parsed.Path,
                parsed.Format,
                parsed.ImageName,
                parsed.ImageAttributes,
                parsed.AggregateKind));
        }
        return tokens;
    }
}
