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
    /// Record equality compares Groups and NamedGroups by reference, so items with equal contents
    /// in separate collections are not equal.
    /// </summary>
    public sealed record RegexMatchItem(
        string Value,
        int Index,
        IReadOnlyList<string> Groups,
        IReadOnlyDictionary<string, string> NamedGroups);

    /// <summary>
    /// Matches is also compared by reference.
    /// </summary>
    public sealed record RegexMatchResult(
        bool Success,
        IReadOnlyList<RegexMatchItem> Matches);

    public sealed record GeneratePasswordResult(
        IReadOnlyList<string> Passwords);
}
