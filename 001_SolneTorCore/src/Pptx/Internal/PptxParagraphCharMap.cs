using System.Collections.Generic;
using System.Text;

using DocumentFormat.OpenXml.Drawing;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace SolneTor.Core.Pptx.Internal
{
    /// <summary>
    /// One rendered character, traced to the run and text element it came from.
    /// </summary>
    internal sealed class PptxCharSource
    {
        /// <summary>
        /// OffsetInText is the index inside TextElement.Text, not inside the flattened string.
        /// </summary>
        public PptxCharSource(Run run, Drawing.Text textElement, int offsetInText)
        {
            Run = run;
            TextElement = textElement;
            OffsetInText = offsetInText;
        }

        public Run Run { get; }

        public Drawing.Text TextElement { get; }

        public int OffsetInText { get; }
    }

    /// <summary>
    /// A paragraph flattened to text, with every character traced to its source.
    /// <para>
    /// The bridge the scanner and the mutator meet on. The scanner produces offsets in 
    /// rendered-run-text coordinates; the mutator edits <see cref="Drawing.Text"/> elements. 
    /// The two share nothing structurally, because a run's rendered text and its element text are different until the
    /// first replacement - so without a map, a match found by the scanner cannot be
    /// applied by the mutator.
    /// </para>
    /// </summary>
    internal sealed class PptxParagraphCharMap
    {
        private PptxParagraphCharMap(Paragraph paragraph, string flattened, IReadOnlyList<PptxCharSource> chars)
        {
            Paragraph = paragraph;
            Flattened = flattened;
            Chars = chars;
        }

        public Paragraph Paragraph { get; }

        /// <summary>
        /// The visible text of every run, joined in document order. Runs contribute
        /// their <see cref="Drawing.Text"/> only; line breaks and tabs are runs with no 
        /// text child, so they are skipped here and can never be edited anyway.
        /// </summary>
        public string Flattened { get; }

        /// <summary>
        /// One entry per flattened character, index-aligned with <see cref="Flattened"/>.
        /// </summary>
        public IReadOnlyList<PptxCharSource> Chars { get; }

        /// <summary>
        /// Builds the map for a paragraph.
        /// </summary>
        public static PptxParagraphCharMap Build(Paragraph paragraph)
        {
            var chars = new List<PptxCharSource>();
            var builder = new StringBuilder();

            // Descendants walks runs in document order, which keeps the flattened indices in line
            // with what the scanner reads.
            foreach (var run in paragraph.Descendants<Run>())
            {
                // A run holds at most one text element; a break or tab holds none.
                var textElement = run.GetFirstChild<Drawing.Text>();
                if (textElement is null)
                {
                    continue;
                }

                // A null text counts as empty and adds no characters.
                var text = textElement.Text ?? string.Empty;
                for (var offset = 0; offset < text.Length; offset++)
                {
                    // Example: runs holding "ab" and "c" give Flattened "abc", with index 2 mapped
                    // to the second run at offset 0.
                    chars.Add(new PptxCharSource(run, textElement, offset));
                    builder.Append(text[offset]);
                }
            }

            return new PptxParagraphCharMap(paragraph, builder.ToString(), chars);
        }
    }
}
