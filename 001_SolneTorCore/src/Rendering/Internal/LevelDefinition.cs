/*
 * Holds one numbering level's settings: the number format, level-text pattern and start value
 * (defaulting to decimal, "%1." and 1), plus optional paragraph and run property elements.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Rendering.Internal
{
    internal sealed class LevelDefinition
    {
        public NumberFormatValues Format { get; init; } = NumberFormatValues.Decimal;
        public string LevelText { get; init; } = "%1.";
        public int Start { get; init; } = 1;
        public OpenXmlElement? ParagraphPropertiesContainer { get; init; }
        public OpenXmlElement? RunPropertiesContainer { get; init; }
    }
}
