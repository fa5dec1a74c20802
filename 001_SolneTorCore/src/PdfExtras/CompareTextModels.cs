using System.Collections.Generic;

namespace SolneTor.Core.PdfExtras
{
    /// <summary>
    /// Optional settings of a text comparison: the password of each file.
    /// </summary>
    public sealed record CompareTextOptions(string? PasswordA = null, string? PasswordB = null);

    /// <summary>
    /// One line of the diff: <c>"="</c> in both texts, <c>"-"</c> only in the first, <c>"+"</c>
    /// only in the second.
    /// </summary>
    public sealed record TextDiffLine(string Op, string Text);

    /// <summary>
    /// Result of a text comparison; <see cref="Identical"/> is true when every line is <c>"="</c>.
    /// </summary>
    public sealed record CompareTextResult(bool Identical, IReadOnlyList<TextDiffLine> Diff);
}
