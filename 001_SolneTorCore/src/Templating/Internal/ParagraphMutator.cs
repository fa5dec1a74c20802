using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Templating.Internal
{
    internal static class ParagraphMutator
    {
        // --- Consume: token removal + optional in-situ replacement ---

        /// <summary>
        /// Removes the characters spanning a token's flattened occurrence from its paragraph,
        /// optionally leaving <paramref name="insertText"/> in their place (null = no insertion).
        /// Records every touched run into <paramref name="touchedRuns"/> for later cleanup.
        /// </summary>
        public static Run Consume(ParagraphCharMap map, TemplateToken token, string? insertText, ISet<Run> touchedRuns)
        {
            return Consume(map, token.FlatStart, token.FlatEnd, insertText, touchedRuns);
        }

        /// <summary>
        /// Range overload, consumes the flat range <c>[flatStart, flatEnd)</c>.
        /// Returns the run of the first touched text element as the anchor run.
        /// </summary>
        public static Run Consume(
            ParagraphCharMap map,
            int flatStart,
            int flatEnd,
            string? insertText,
            ISet<Run> touchedRuns)
        {
            // Group the touched flat range by (text element, min offset).
            var groups = new List<TextGroup>();

            // flatStart and flatEnd index into map.Chars, so the range must lie within it and fit
            // the current texts.
            for (var i = flatStart; i < flatEnd; i++)
            {
                var c = map.Chars[i];

                // Merge contiguous offsets from the same text element.
                if (groups.Count > 0 &&
                    groups[groups.Count - 1].TextElement == c.TextElement)
                {
                    groups[groups.Count - 1] = groups[groups.Count - 1].ExtendTo(c.OffsetInText + 1);
                }
                else
                {
                    groups.Add(new TextGroup(c.TextElement, c.Run, c.OffsetInText, c.OffsetInText + 1));
                }
            }

            Run? anchor = null;
            for (var g = 0; g < groups.Count; g++)
            {
                var grp = groups[g];
                var text = grp.TextElement.Text ?? string.Empty;
                var beforePart = text.Substring(0, grp.Min);
                // This guard stops Substring from throwing if the element's text became shorter
                // than the recorded end.
                var afterPart = grp.Max <= text.Length ? text.Substring(grp.Max) : string.Empty;

                // Only the first group carries the insertion text.
                var middle = g == 0 ? (insertText ?? string.Empty) : string.Empty;
                var newText = beforePart + middle + afterPart;

                grp.TextElement.Text = newText;
                // Set xml:space so preserved whitespace round-trips.
                if (newText.Length > 0 && (char.IsWhiteSpace(newText[0]) || char.IsWhiteSpace(newText[newText.Length - 1])))
                {
                    grp.TextElement.Space = new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve);
                }

                // Every touched run is recorded, including runs that keep some text. Cleanup later
                // decides which ones are empty.
                touchedRuns.Add(grp.Run);

                if (g == 0)
                {
                    // Anchor, first group's Run.
                    anchor = grp.Run;
                }
            }

            // For an empty range no groups are built, anchor stays null, and a null is returned
            // despite the "!" operator.
            return anchor!;
        }

        // --- Empty-run removal ---

        /// <summary>
        /// Removes any run that ends up carrying no visible content (no text characters,
        /// no non-text inline content). Applied to runs the renderer has touched.
        /// </summary>
        public static void RemoveEmptyRuns(IEnumerable<Run> runs)
        {
            var seen = new HashSet<Run>();
            foreach (var run in runs)
            {
                // A run may be recorded more than once. The set makes each run get checked and
                // removed only once.
                if (!seen.Add(run))
                {
                    continue;
                }

                if (IsEmpty(run))
                {
                    // Properties such as rPr do not keep a run alive, because only the content
                    // kinds listed in IsEmpty count.
                    run.Remove();
                }
            }
        }

        private static bool IsEmpty(Run run)
        {
            // Visible content: non-empty text, a drawing, a break, a tab,
            // a carriage return, a field character, a non-breaking hyphen
            // or a picture. Anything else does not keep the run.
            foreach (var child in run.ChildElements)
            {
                switch (child)
                {
                    // A text element holding an empty string does not count as content. This is
                    // what lets token removal leave runs that can be deleted.
                    case Text t when !string.IsNullOrEmpty(t.Text):
                    case Drawing:
                    case Break:
                    case TabChar:
                    case CarriageReturn:
                    case FieldChar:
                    case NoBreakHyphen:
                    case Picture:
                        return false;
                }
            }

            return true;
        }

        private readonly struct TextGroup
        {
            public TextGroup(Text textElement, Run run, int min, int max)
            {
                TextElement = textElement;
                Run = run;
                Min = min;
                Max = max;
            }

            public Text TextElement { get; }
            public Run Run { get; }
            public int Min { get; }
            public int Max { get; }

            public TextGroup ExtendTo(int newMax) => new(TextElement, Run, Min, newMax);
        }
    }
}
