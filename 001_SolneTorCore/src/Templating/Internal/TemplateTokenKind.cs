/*
 * Template token kinds where each close kind is its open kind plus one, for example EachOpen 3 and
 * EachClose 4.
 */
namespace SolneTor.Core.Templating.Internal
{
    internal enum TemplateTokenKind
    {
        Field = 0,
        Aggregate = 1,
        Image = 2,
        EachOpen = 3,
        EachClose = 4,
        IfOpen = 5,
        IfClose = 6,
        UnlessOpen = 7,
        UnlessClose = 8,
    }
}
