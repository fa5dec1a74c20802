using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Templating.Internal
{
    /// <summary>
    /// The origin of one flattened character: its run, its text element and its offset in that element.
    /// </summary>
    internal sealed class CharSource
    {
        /// <summary>
        /// OffsetInText is an index into TextElement.Text at the time the map was built. Changing
        /// that text makes later offsets stale.
        /// </summary>
        public CharSource(Run run, Text textElement, int offsetInText)
        {
            Run = run;
            TextElement = textElement;
            OffsetInText = offsetInText;
        }

        public Run Run { get; }

        public Text TextElement { get; }

        public int OffsetInText { get; }
    }
}
