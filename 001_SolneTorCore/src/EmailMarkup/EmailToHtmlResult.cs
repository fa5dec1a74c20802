/*
 * Immutable record whose only member is a generated HTML string.
 */
namespace SolneTor.Core.EmailMarkup;

public sealed record EmailToHtmlResult(string Html);
