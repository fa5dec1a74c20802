/*
 * Copies the .docx bytes into a memory stream, opens it for editing and passes DocxRunReplacer a
 * finder delegate. Given a string of text, the finder returns the spans to replace and their
 * replacement strings. It is built once per call, either around a regular expression or around an
 * ordinal string search, and both paths apply the same whole-word check. The edited package is
 * read back as bytes, together with the count that DocxRunReplacer reports.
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
    /// <summary>
    /// Replaces text in a .docx via <see cref="DocxRunReplacer"/>, matching either literally
    /// or with a regular expression, optionally case-insensitive and whole-word only.
    /// </summary>
    public static class DocxFindReplaceOperation
    {
        /// <param name="input">A .docx file.</param>
        /// <param name="options">Find/Replace text and matching options.</param>
        public static DocxFindReplaceResult Execute(FileInput input, DocxFindReplaceOptions options)
        {
            if (input == null)
                throw new SolneTorException(ErrorCodes.InvalidInput, ErrorMessages.InputRequired);
            // Find must be non-empty; the literal loop relies on find.Length being positive to
            // move past each match.
            if (options == null || string.IsNullOrEmpty(options.Find))
                throw new SolneTorException(ErrorCodes.InvalidInput, ErrorMessages.FindRequired);

            Func<string, System.Collections.Generic.IReadOnlyList<DocxRunReplacer.MatchSpan>> finder;
            if (options.UseRegex)
            {
                var regex = DocxRegexHelper.Build(options.Find, options.IgnoreCase, options.TimeoutMs);
                finder = text =>
                {
                    try
                    {
                        var matches = regex.Matches(text).Cast<Match>()
                            .Where(m => IsWholeWordMatch(text, m.Index, m.Length, options.MatchWholeWord));
                        // Result expands substitution tokens in Replace, so "$1" inserts the first
                        // group of each match; a null Replace becomes empty, which deletes the
                        // matched text.
                        return matches.Select(m => new DocxRunReplacer.MatchSpan(m.Index, m.Length,
                            m.Result(options.Replace ?? string.Empty))).ToList();
                    }
                    catch (RegexMatchTimeoutException ex)
                    {
                        // A timeout while enumerating matches is rethrown as a SolneTorException
                        // whose message carries TimeoutMs, with the original exception kept as the
                        // inner one.
                        throw new SolneTorException(ErrorCodes.TextRegexTimeout,
                            string.Format(ErrorMessages.RegexTimedOutTemplate, options.TimeoutMs), ex);
                    }
                };
            }
            else
            {
                var comparison = options.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                var find = options.Find;
                var replace = options.Replace ?? string.Empty;
                finder = text =>
                {
                    var spans = new System.Collections.Generic.List<DocxRunReplacer.MatchSpan>();
                    var idx = 0;
                    // Searches left to right without overlap: in "aaaa" with Find "aa", spans
                    // start at 0 and 2; the bound stops the loop once fewer than find.Length
                    // characters remain.
                    while (idx <= text.Length - find.Length)
                    {
                        var pos = text.IndexOf(find, idx, comparison);
                        if (pos < 0) break;
                        if (IsWholeWordMatch(text, pos, find.Length, options.MatchWholeWord))
                            spans.Add(new DocxRunReplacer.MatchSpan(pos, find.Length, replace));
                        // Resumes after the candidate whether or not the whole-word test accepted
                        // it.
                        idx = pos + find.Length;
                    }
                    return spans;
                };
            }

            MemoryStream output = null;
            try
            {
                output = new MemoryStream();
                // WordprocessingDocument.Open with editing enabled writes back into the stream it
                // is given, so the input bytes are copied into a fresh stream first.
                output.Write(input.Content, 0, input.Content.Length);
                output.Position = 0;

                int replaced;
                using (var doc = WordprocessingDocument.Open(output, true))
                {
                    replaced = DocxRunReplacer.ReplaceInDocument(doc, finder);
                }
                // ToArray runs after the using block because the package's changes are saved to
                // the stream when the document is disposed.
                return new DocxFindReplaceResult(output.ToArray(), replaced);
            }
            finally { if (output != null) output.Dispose(); }
        }

        /// <summary>
        /// When required, the match must not touch a word character on either side, and the text
        /// edges count as boundaries: in "cat catalog", "cat" at 0 passes and "cat" at 4 fails
        /// because 'a' follows it.
        /// </summary>
        private static bool IsWholeWordMatch(string text, int index, int length, bool required)
        {
            if (!required) return true;
            var before = index == 0 || !IsWordChar(text[index - 1]);
            var after = index + length >= text.Length || !IsWordChar(text[index + length]);
            return before && after;
        }

        private static bool IsWordChar(char c)
        {
            // Letters, digits and underscore count as word characters, so hyphens, apostrophes and
            // punctuation act as word boundaries.
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
