/*
 * Immutable records carry the options and results for find-and-replace and for merging of Word
 * documents; a result pairs the new bytes with a replacement count.
 */
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.DocxUtils
{
    /// <summary>
    /// Only Find and Replace are required; every flag defaults to false and TimeoutMs to 1000.
    /// </summary>
    public sealed record DocxFindReplaceOptions(
        string Find,
        string Replace,
        bool UseRegex = false,
        bool IgnoreCase = false,
        bool MatchWholeWord = false,
        int TimeoutMs = 1000);
    public sealed record DocxFindReplaceResult(byte[] Content, int ReplacementCount);
    public sealed record DocxMergeOptions(bool PageBreakBetween = true);
}
