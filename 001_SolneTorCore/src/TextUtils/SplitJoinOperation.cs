/*
 * Checks the options, then splits text on a delimiter string or joins parts with one. Each result
 * is wrapped in its own result type. Missing options or an empty split delimiter raise
 * InvalidInput.
 */
using System;
using System.Collections.Generic;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.TextUtils;

/// <summary>
/// Split + join. Split uses <see cref="string.Split(string[], int, StringSplitOptions)"/>
/// directly so RemoveEmptyEntries + MaxSplits both round-trip cleanly.
/// Join is trivial string.Join.
/// </summary>
public static class SplitJoinOperation
{
    public static SplitResult Split(string input, SplitOptions options)
    {
        if (options == null || string.IsNullOrEmpty(options.Delimiter))
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                "Split delimiter is required and cannot be empty.");
        }

        string source = input ?? string.Empty;
        // A null, zero or negative MaxSplits means no limit. Otherwise the value caps the number
        // of returned parts and the last part keeps the rest of the string, so MaxSplits 2 on
        // "a,b,c" with "," gives "a" and "b,c".
        int limit = options.MaxSplits is > 0 ? options.MaxSplits.Value : int.MaxValue;
        StringSplitOptions splitOptions = options.RemoveEmptyEntries
            ? StringSplitOptions.RemoveEmptyEntries
            : StringSplitOptions.None;
        var parts = source.Split(
            new[] { options.Delimiter },
            limit,
            splitOptions);
        return new SplitResult(parts);
    }

    public static JoinResult Join(IReadOnlyList<string> parts, JoinOptions options)
    {
        if (options == null)
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                "Join options are required.");
        }

        // A null delimiter joins with nothing between the parts, and null parts give an empty
        // string.
        string joined = string.Join(options.Delimiter ?? string.Empty, parts ?? Array.Empty<string>());
        return new JoinResult(joined);
    }
}
