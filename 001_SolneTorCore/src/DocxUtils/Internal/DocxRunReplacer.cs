using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.DocxUtils.Internal
{
    /// <summary>
    /// Text-replacement engine that walks the body, header and footer paragraphs of a document
    /// and delegates each paragraph to <see cref="SolneTor.Core.Templating.Internal.ParagraphMutator.Consume"/>.
    /// </summary>
    internal static class DocxRunReplacer
    {
        /// <summary>
        /// Replaces matches across the body, every header part, and every footer part of
        /// <paramref name="document"/>. <paramref name="findMatches"/> is invoked once per
        /// paragraph with the flattened visible text and returns spans the caller wants
        /// replaced. Returns the total count of replaced spans.
        /// </summary>
        public static int ReplaceInDocument(
            WordprocessingDocument document,
            Func<string, IReadOnlyList<MatchSpan>> findMatches)
        {
            MainDocumentPart mainPart = document.MainDocumentPart
                ?? throw new SolneTorException(ErrorCodes.DocxInvalidDocument, "Missing MainDocumentPart.");
            Body? body = mainPart.Document?.Body
                ?? throw new SolneTorException(ErrorCodes.DocxInvalidDocument, "Missing document body.");

            int total = ReplaceInContainer(body, findMatches);

            foreach (HeaderPart headerPart in mainPart.HeaderParts)
            {
                Header? header = headerPart.Header;
                if (header is null)
                {
                    continue;
                }
                total += ReplaceInContainer(header, findMatches);
                // Each header and footer part is saved even when nothing in it was replaced.
                header.Save();
            }

            foreach (FooterPart footerPart in mainPart.FooterParts)
            {
                Footer? footer = footerPart.Footer;
                if (footer is null)
                {
                    continue;
                }
                total += ReplaceInContainer(footer, findMatches);
                footer.Save();
            }

            mainPart.Document!.Save();
            return total;
        }

        private static int ReplaceInContainer(
            DocumentFormat.OpenXml.OpenXmlElement root,
            Func<string, IReadOnlyList<MatchSpan>> findMatches)
        {
            int total = 0;
            // The list is materialised first so that splicing runs during replacement does not
            // change the sequence being enumerated.
            IEnumerable<Paragraph> paragraphs = root.Descendants<Paragraph>().ToList();
            foreach (Paragraph paragraph in paragraphs)
            {
                total += ReplaceInParagraph(paragraph, findMatches);
            }
            return total;
        }

        private static int ReplaceInParagraph(
            Paragraph paragraph,
            Func<string, IReadOnlyList<MatchSpan>> findMatches)
        {
            ParagraphCharMap map = ParagraphCharMap.Build(paragraph);
            // Paragraphs with no visible text are skipped without calling findMatches.
            if (map.Flattened.Length == 0)
            {
                return 0;
            }

            IReadOnlyList<MatchSpan> spans = findMatches(map.Flattened);
            if (spans is null || spans.Count == 0)
            {
                return 0;
            }

            // Runs emptied by the splices are collected here and removed only after all spans are
            // applied, so that map offsets still line up with runs while they are being consumed.
            HashSet<Run> touchedRuns = new HashSet<Run>();
            // Apply back-to-front to keep earlier offsets valid as we splice.
            foreach (MatchSpan span in spans.OrderByDescending(s => s.Start))
            {
                int rangeStart = span.Start;
                int rangeEndExclusive = span.Start + span.Length;
                ParagraphMutator.Consume(map, rangeStart, rangeEndExclusive, span.Replacement, touchedRuns);
            }

            ParagraphMutator.RemoveEmptyRuns(touchedRuns);
            // The count is the number of spans returned, including spans whose replacement text
            // equals the original.
            return spans.Count;
        }

        /// <summary>One match span expressed as absolute char offsets within flattened:
        /// <c>Start = absolute</c>, <c>Length</c> = number of flattened chars consumed (in code
        /// units), <c>Replacement</c> = literal text inserted in place of those chars.</summary>
        internal readonly record struct MatchSpan(int Start, int Length, string Replacement);
    }
}
