/*
 * Lists the {{ }} tokens in a template without changing it, choosing the reader by template type.
 * It collects visible text units, namely Word and slide paragraphs flattened across their runs and
 * the string values of Excel cells that have no formula. It runs the token pattern over each unit
 * and classifies every match. Tokens come back in scan order: for Word, the body first, then
 * headers, then footers. A classification error is not caught, so the first malformed token stops
 * the whole scan.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pptx.Internal;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Templating.TokenValidation
{
    /// <summary>
    /// Scans a template's visible text for <c>{{ token }}</c> markers. The scan is
    /// read-only — it never modifies a template part.
    /// </summary>
    public static class TemplateTokenScanner
    {
        public static IReadOnlyList<ScannedToken> Scan(FileInput input, string templateType)
        {
            if (input == null || input.Content == null || input.Content.Length == 0)
                throw new SolneTorException("input_required", "Template is not set");

            // The type is trimmed and lowercased, so "Docx" and " docx " both select Word, while
            // null becomes empty and is rejected.
            switch ((templateType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "docx": return ScanDocx(input.Content);
                case "xlsx": return ScanXlsx(input.Content);
                case "pptx": return ScanPptx(input.Content);
                default:
                    // Every unsupported type reports the docx_invalid code, even when the template
                    // was not meant to be a Word file.
                    throw new SolneTorException("docx_invalid",
                        "Unsupported templateValidate.templateType: '" + templateType + "'. Allowed: Docx, Xlsx, Pptx");
            }
        }

        private static IReadOnlyList<ScannedToken> ScanDocx(byte[] content)
        {
            using (var stream = new System.IO.MemoryStream(content))
            using (var doc = WordprocessingDocument.Open(stream, false))
            {
                var main = doc.MainDocumentPart ?? throw new SolneTorException("docx_invalid", "DOCX has no main document part");
                var body = main.Document?.Body;
                if (body == null) throw new SolneTorException("docx_invalid", "DOCX body is empty");

                var tokens = new List<ScannedToken>();
                // Each paragraph, including those inside tables, is flattened on its own, so a
                // token split across runs is found but a token spread over two paragraphs is not.
                foreach (var p in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                    ScanFlattenedText(ParagraphCharMap.Build(p).Flattened, tokens);

                foreach (var hdr in main.HeaderParts)
                {
                    // A header with no content yields no tokens here, whereas the render path
                    // throws for it.
                    foreach (var p in hdr.Header?.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                                      ?? Array.Empty<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                        ScanFlattenedText(ParagraphCharMap.Build(p).Flattened, tokens);
                }

                foreach (var ftr in main.FooterParts)
                {
                    foreach (var p in ftr.Footer?.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                                      ?? Array.Empty<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                        ScanFlattenedText(ParagraphCharMap.Build(p).Flattened, tokens);
                }

                return tokens;
            }
        }

        private static IReadOnlyList<ScannedToken> ScanXlsx(byte[] content)
        {
            using (var stream = new System.IO.MemoryStream(content))
            using (var wb = new ClosedXML.Excel.XLWorkbook(stream))
            {
                var tokens = new List<ScannedToken>();
                foreach (var sheet in wb.Worksheets)
                {
                    // RangeUsed returns null for a sheet with no used cells, so such sheets are
                    // skipped.
                    var used = sheet.RangeUsed();
                    if (used == null) continue;
                    foreach (var cell in used.CellsUsed())
                    {
                        // Formula cells are skipped, so braces that appear only in a computed
                        // result are not reported.
                        if (cell.HasFormula) continue;
                        ScanFlattenedText(cell.GetString(), tokens);
                    }
                }

                return tokens;
            }
        }

        private static IReadOnlyList<ScannedToken> ScanPptx(byte[] content)
        {
            using (var stream = new System.IO.MemoryStream(content))
            using (var doc = PresentationDocument.Open(stream, false))
            {
                var presentation = doc.PresentationPart ?? throw new SolneTorException("docx_invalid", "PPTX has no presentation");
                var slides = new List<SlidePart>(presentation.SlideParts);
                // A presentation without slides is an error rather than an empty token list.
                if (slides.Count == 0) throw new SolneTorException("pptx_empty", "Presentation has no slides");

                var tokens = new List<ScannedToken>();
                foreach (var slide in slides)
                {
                    // Slide text is held in DrawingML paragraphs, which is why the Drawing
                    // paragraph type and its own character map are used.
                    foreach (var p in (slide.Slide ?? throw new SolneTorException("docx_invalid", "Slide is empty"))
                        .Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                        ScanFlattenedText(PptxParagraphCharMap.Build(p).Flattened, tokens);
                }

                return tokens;
            }
        }

        private static void ScanFlattenedText(string? flattened, List<ScannedToken> tokens)
        {
            // This quick check skips the regex for text that cannot contain a token.
            if (string.IsNullOrEmpty(flattened) || !flattened.Contains("{{")) return;

            foreach (Match m in TokenPattern.Matches(flattened))
            {
                string inner = m.Groups[1].Value.Trim();
                tokens.Add(TemplateTokenClassifier.Classify(m.Value, inner));
            }
        }

        /// <summary>
        /// The lazy match stops at the nearest closing braces, so "{{a}} {{b}}" yields two tokens,
        /// and "." does not cross a line break. "{{ }}" matches with an inner text that trims to
        /// empty, which the classifier rejects as a blank field.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(
            @"\{\{(.+?)\}\}", RegexOptions.Compiled);
    }
}
