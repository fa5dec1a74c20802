using System.Collections.Generic;
using System.Text;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Templating.Internal
{
    /// <summary>
    /// A flat, addressable view of a paragraph's visible text, with one
    /// <see cref="CharSource"/> per character in <see cref="Flattened"/>.
    /// </summary>
    internal sealed class ParagraphCharMap
    {
        private ParagraphCharMap(Paragraph paragraph, string flattened, IReadOnlyList<CharSource> chars)
        {
            Paragraph = paragraph;
            Flattened = flattened;
            Chars = chars;
        }

        public Paragraph Paragraph { get; }

        /// <summary>The catenation of all characters in document order.</summary>
        public string Flattened { get; }

        /// <summary>One entry per character in <see cref="Flattened"/>, in order.</summary>
        public IReadOnlyList<CharSource> Chars { get; }

        /// <summary>
        /// Builds a char map for a paragraph. Only string-carrying elements
        /// (<see cref="Text"/>) contribute characters; non-text leaves are
        /// invisible to the flat text and their order with neighbours is ignored.
        /// </summary>
        public static ParagraphCharMap Build(Paragraph paragraph)
        {
            var chars = new List<CharSource>();
            var flat = new StringBuilder();

            // Descendants includes runs nested inside hyperlinks and other containers. Each
            // character still maps back to its own run. Runs of a paragraph nested in a text box
            // belong to that paragraph, which gets its own map.
            foreach (var run in paragraph.Descendants<Run>())
            {
                if (run.Ancestors<Paragraph>().First() != paragraph)
                {
                    continue;
                }

                foreach (var text in run.Elements<Text>())
                {
                    // A null text value adds no characters, the same as an empty one.
                    var value = text.Text ?? string.Empty;
                    for (var i = 0; i < value.Length; i++)
                    {
                        chars.Add(new CharSource(run, text, i));
                        flat.Append(value[i]);
                    }
                }
            }

            return new ParagraphCharMap(paragraph, flat.ToString(), chars);
        }
    }
}
