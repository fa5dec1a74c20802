/*
 * Trims both ends, the start or the end of the text. With no options, the mode is both and
 * whitespace is removed.
 */
using System;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.TextUtils;

/// <summary>Trim family. Straight wrappers around string.Trim* with invariant-safe semantics.</summary>
public static class TrimOperation
{
    public static TrimResult Execute(string input, TrimOptions options)
    {
        string source = input ?? string.Empty;
        string mode = (options?.Mode ?? "both").Trim().ToLowerInvariant();
        // The Characters string is used as a set of single characters, not as a substring. A null
        // or empty value falls back to trimming whitespace.
        char[]? chars = string.IsNullOrEmpty(options?.Characters)
            ? null
            : options!.Characters.ToCharArray();

        string result = mode switch
        {
            "both" => chars == null ? source.Trim() : source.Trim(chars),
            "start" => chars == null ? source.TrimStart() : source.TrimStart(chars),
            "end" => chars == null ? source.TrimEnd() : source.TrimEnd(chars),
            _ => throw new SolneTorException(
                ErrorCodes.InvalidInput,
                "Unknown trim mode '" + options?.Mode + "'. Use both, start, or end."),
        };
        return new TrimResult(result);
    }
}
