using System.Collections.Generic;

using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace SolneTor.Core.Pptx.Internal
{
    /// <summary>
    /// Applies a replacement, or a deletion, to one paragraph that is being edited
    /// in place, and keeps the surviving run markup intact.
    /// </summary>
    internal static class PptxParagraphMutator
    {
        /// <summary>
        /// Consumes one token's character span: the first character run takes the
        /// insert text, everything else is removed.
        /// </summary>
        public static void Consume(PptxParagraphCharMap map, int flatStart, int flatEnd, string insertText, ISet<Run> touchedRuns)
        {
            // Group the span by text element: a token split across runs is consumed one
            // text element at a time, each handled exactly as the single-part case.
            var groups = new List<TextGroup>();
            // The span is half-open: flatStart is included and flatEnd is not, and both must lie
            // within map.Chars.
            for (var index = flatStart; index < flatEnd; index++)
            {
                var source = map.Chars[index];
                var last = groups.Count - 1;

                // Characters from one text element are consecutive in the map, so checking only
                // the last group is enough to merge them.
                if (last >= 0 && ReferenceEquals(groups[last].TextElement, source.TextElement))
                {
                    groups[last] = groups[last].ExtendTo(source.OffsetInText + 1);
                    continue;
                }

                groups.Add(new TextGroup(source.TextElement, source.Run, source.OffsetInText, source.OffsetInText + 1));
            }

            for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var group = groups[groupIndex];
                var text = group.TextElement.Text ?? string.Empty;
                // Offsets come from the map built before any edit; a group is correct only if its
                // text element has not changed since the map was built.
                var head = text.Substring(0, group.Min);
                // If Max runs past the text, the whole tail is dropped instead of throwing.
                var tail = group.Max <= text.Length ? text.Substring(group.Max) : string.Empty;

                // The insert belongs with the first consumed character, i.e. the first group.
                var replacement = groupIndex == 0 ? insertText : string.Empty;
                // Example: "a{{x}}b" with Min 1, Max 6 and insert "Z" becomes "aZb".
                group.TextElement.Text = head + replacement + tail;
                touchedRuns.Add(group.Run);
            }
        }

        /// <summary>
        /// Removes runs the formatters left empty, so a token that rendered as
        /// nothing leaves no phantom layout.
        /// </summary>
        public static void RemoveEmptyRuns(IEnumerable<Run> runs)
        {
            var seen = new HashSet<Run>();
            foreach (var run in runs)
            {
                // A run given more than once is checked only once.
                if (!seen.Add(run))
                {
                    continue;
                }

                var text = run.GetFirstChild<Drawing.Text>();
                // A run whose text is null or empty is removed from the tree, along with any run
                // properties it held.
                if (text is null || string.IsNullOrEmpty(text.Text))
                {
                    run.Remove();
                }
            }
        }

        /// <summary>
        /// A consumed character range within one text element.
        /// </summary>
        private readonly struct TextGroup
        {
            public TextGroup(Drawing.Text textElement, Run run, int min, int max)
            {
                TextElement = textElement;
                Run = run;
                Min = min;
                Max = max;
            }

            public Drawing.Text TextElement { get; }

            public Run Run { get; }

            /// <summary>First consumed char offset, inclusive.</summary>
            public int Min { get; }

            /// <summary>First offset after the last consumed char, so half-open.</summary>
            public int Max { get; }

            /// <summary>
            /// Only Max moves; Min stays at the first character that was consumed.
            /// </summary>
            public TextGroup ExtendTo(int newMax) => new TextGroup(TextElement, Run, Min, newMax);
        }
    }
}
