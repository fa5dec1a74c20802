using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using SolneTor.Core.Envelope;
using SolneTor.Core.Extract;
using SolneTor.Core.PdfExtras.Internal;

namespace SolneTor.Core.PdfExtras
{
    /// <summary>
    /// Line-level diff of two documents' text content.
    /// </summary>
    public static class CompareTextOperation
    {
        /// <summary>
        /// Compares two documents' text content and returns a per-line diff.
        /// Supported input formats: <c>"pdf"</c> (via <see cref="ExtractTextOperation"/>)
        /// and <c>"docx"</c> (the inner text of each paragraph of the main document body).
        /// </summary>
        /// <param name="a">First document.</param>
        /// <param name="b">Second document.</param>
        /// <param name="options">
        /// Optional settings, including per-file passwords.
        /// </param>
        /// <returns>
        /// <see cref="CompareTextResult.Identical"/> is <c>true</c> when every
        /// entry in <see cref="CompareTextResult.Diff"/> carries
        /// <see cref="TextDiffLine.Op"/> == <c>"="</c>, i.e. both texts have the
        /// same lines in the same order.
        /// </returns>
        public static CompareTextResult Execute(FileInput a, FileInput b, CompareTextOptions options = null)
        {
            if (a is null || b is null)
                throw new SolneTorException("MISSING_INPUT", "Two input files are required.");
            // Absent options means no password for either file.
            options ??= new CompareTextOptions(null, null);

            // Each file is opened with its own password, so the two inputs can be encrypted
            // differently.
            var textA = ExtractText(a, options.PasswordA);
            var textB = ExtractText(b, options.PasswordB);

            // Line endings are normalised first so CRLF and LF versions of the same text compare
            // equal.
            var linesA = SplitLines(textA);
            var linesB = SplitLines(textB);

            var rawDiff = LineDiff.Compute(linesA, linesB);

            // Two empty texts still split into one empty line each, so they compare as identical.
            bool identical = rawDiff.All(d => d.Op == "=");
            var result = rawDiff.Select(d => new TextDiffLine(d.Op, d.Text)).ToList();

            return new CompareTextResult(identical, result);
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        private static string[] SplitLines(string text) =>
            text.Replace("\r\n", "\n").Split('\n');

        private static string ExtractText(FileInput file, string password)
        {
            // The format is chosen from the file extension only, case-insensitively; a missing
            // name gives an empty extension and the unsupported-format error.
            var ext = Path.GetExtension(file.FileName ?? string.Empty).TrimStart('.').ToLowerInvariant();
            return ext switch
            {
                "pdf" => ExtractTextOperation.Execute(file.Content, password).FullText,
                "docx" => ExtractDocxText(file.Content, file.FileName ?? "input.docx"),
                _ => throw new SolneTorException(
                    "UNSUPPORTED_FORMAT",
                    $"Unsupported file extension '{file.FileName}'. Supported: .pdf, .docx."),
            };
        }

        private static string ExtractDocxText(byte[] content, string fileName)
        {
            using var ms = new MemoryStream(content);
            WordprocessingDocument doc;
            try
            {
                // Only opening is wrapped, so any library failure here becomes CORRUPT_FILE while
                // later errors pass through unchanged.
                doc = WordprocessingDocument.Open(ms, isEditable: false);
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    "CORRUPT_FILE",
                    $"Cannot open '{fileName}' as DOCX: {ex.Message}",
                    ex);
            }
            // doc is disposed before ms, since ms was declared first and is disposed last.
            using (doc)
            {
                var body = doc.MainDocumentPart?.Document?.Body;
                if (body is null)
                    throw new SolneTorException(
                        "CORRUPT_FILE",
                        $"'{fileName}' has no main document body.");

                // Paragraphs inside tables are included too, because Descendants walks the whole
                // body.
                return string.Join("\n", body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                                             .Select(p => p.InnerText));
            }
        }
    }
}
