/*
 * Same names and numbers as TemplateTokenKind, so casting through the integer keeps the member;
 * each close kind is its open kind plus one.
 */
namespace SolneTor.Core.Templating.TokenValidation
{
    public enum ScannedTokenKind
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
