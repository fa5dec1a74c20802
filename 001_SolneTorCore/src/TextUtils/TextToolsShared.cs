/*
 * Declares immutable positional records that carry options in and results out for hashing text,
 * regex matching, replacing and extracting, and password generation. Being records, they compare
 * by value and can be copied with changes through with-expressions.
 */
using System.Collections.Generic;

namespace SolneTor.Core.TextUtils
{
    public sealed record HashTextOptions(
        string Algorithm,
        string? HmacKey = null);

    public sealed record HashTextResult(
        string HexHash);

    public sealed record RegexMatchOptions(
        string Pattern,
        bool IgnoreCase = false,
        bool Multiline = false,
        bool MatchAll = false,
        int TimeoutMs = 1000);

    /// <summary>
    /// Replaces only the first match unless ReplaceAll is set; a null Replacement removes matches.
    /// </summary>
    public sealed record RegexReplaceOptions(
        string Pattern,
        string? Replacement = null,
        bool IgnoreCase = false,
        bool Multiline = false,
        bool ReplaceAll = false,
        int TimeoutMs = 1000);

    /// <summary>
    /// Pairs the resulting text with ReplacementCount, so a caller learns how many replacements
    /// were made.
    /// </summary>
    public sealed record RegexReplaceResult(
        string Text,
        int ReplacementCount);

    /// <summary>
    /// GroupName, when given, wins over GroupIndex; GroupIndex 0 is the whole match.
    /// </summary>
    public sealed record RegexExtractOptions(
        string Pattern,
        bool IgnoreCase = false,
        bool Multiline = false,
        int TimeoutMs = 1000,
        string? GroupName = null,
        int GroupIndex = 0);

    /// <summary>
    /// Values is a list, so one extraction can return several strings.
    /// </summary>
    public sealed record RegexExtractResult(
        IReadOnlyList<string> Values);

    /// <summary>
    /// Groups holds captures by position while NamedGroups maps group names to values, so each
    /// match carries both views.
    /// </summary>
    public sealed record RegexMatchItem(
        string Value,
        int Index,
        IReadOnlyList<string> Groups,
        IReadOnlyDictionary<string, string> NamedGroups);

    public sealed record RegexMatchResult(
        bool Success,
        IReadOnlyList<RegexMatchItem> Matches);

    /// <summary>
    /// Holds a list, so one result can carry several passwords.
    /// </summary>
    public sealed record GeneratePasswordResult(
        IReadOnlyList<string> Passwords);
}
