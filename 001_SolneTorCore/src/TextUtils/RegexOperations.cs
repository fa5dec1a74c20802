/*
 * Compiles a caller's pattern with optional case-insensitive and multiline flags and a match
 * timeout, then reports matches with their groups, replaces the first or every match while
 * counting, or extracts one group from each match. Each entry point builds its Regex through
 * BuildRegex, treats null input as empty text, and rethrows a match timeout as a SolneTorException
 * with the timeout code and the configured milliseconds.
 */
namespace SolneTor.Core.TextUtils;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;

/// <summary>
/// Regex utilities: match, replace, extract.
/// </summary>
public static class RegexOperations
{
    public static RegexMatchResult Match(string input, RegexMatchOptions options)
    {
        var regex = BuildRegex(options.Pattern, options.IgnoreCase, options.Multiline, options.TimeoutMs);
        var items = new List<RegexMatchItem>();

        try
        {
            // Without MatchAll only the first match is reported, so the result holds zero or one
            // item.
            if (options.MatchAll)
            {
                // Matches is evaluated lazily, so a timeout can surface during the foreach, which
                // is why the loop stays inside the try.
                var matches = regex.Matches(input ?? string.Empty);
                foreach (Match m in matches)
                    items.Add(ToItem(m, regex));
            }
            else
            {
                var m = regex.Match(input ?? string.Empty);
                if (m.Success) items.Add(ToItem(m, regex));
            }
        }
        catch (RegexMatchTimeoutException ex)
        {
            throw new SolneTorException(ErrorCodes.TextRegexTimeout,
                string.Format(ErrorMessages.RegexTimeoutMessage, options.TimeoutMs), ex);
        }

        return new RegexMatchResult(items.Count > 0, items);
    }

    public static RegexReplaceResult Replace(string input, RegexReplaceOptions options)
    {
        var regex = BuildRegex(options.Pattern, options.IgnoreCase, options.Multiline, options.TimeoutMs);
        var count = 0;

        try
        {
            // The evaluator runs once per replaced match, so count ends as the number of
            // replacements, and match.Result expands substitutions such as $1. A limit of 1
            // replaces only the first match.
            var result = regex.Replace(input ?? string.Empty,
                match => { count++; return match.Result(options.Replacement ?? string.Empty); },
                options.ReplaceAll ? int.MaxValue : 1);
            return new RegexReplaceResult(result, count);
        }
        catch (RegexMatchTimeoutException ex)
        {
            throw new SolneTorException(ErrorCodes.TextRegexTimeout,
                string.Format(ErrorMessages.RegexReplaceTimeoutMessage, options.TimeoutMs), ex);
        }
    }

    public static RegexExtractResult Extract(string input, RegexExtractOptions options)
    {
        var regex = BuildRegex(options.Pattern, options.IgnoreCase, options.Multiline, options.TimeoutMs);
        var matches = new List<string>();

        try
        {
            foreach (Match m in regex.Matches(input ?? string.Empty))
            {
                // A group name overrides GroupIndex. An unknown name or index yields a failed
                // group, which is stored as an empty string so each match still adds one entry.
                Group group = options.GroupName != null
                    ? m.Groups[options.GroupName]
                    : m.Groups[options.GroupIndex];
                matches.Add(group.Success ? group.Value : string.Empty);
            }
        }
        catch (RegexMatchTimeoutException ex)
        {
            throw new SolneTorException(ErrorCodes.TextRegexTimeout,
                string.Format(ErrorMessages.RegexExtractTimeoutMessage, options.TimeoutMs), ex);
        }

        return new RegexExtractResult(matches);
    }

    private static RegexMatchItem ToItem(Match m, Regex regex)
    {
        var groups = new List<string>();
        foreach (Group g in m.Groups)
            groups.Add(g.Success ? g.Value : string.Empty);

        var namedGroups = new Dictionary<string, string>();
        // Names that parse as integers are numbered groups, so only named ones are kept. For
        // (?<y>\d+)-(\d+) on "12-34", groups is ["12-34", "34", "12"] because unnamed groups are
        // numbered first, and namedGroups is {y: "12"}.
        foreach (var name in regex.GetGroupNames())
            if (!int.TryParse(name, out _))
            {
                var g = m.Groups[name];
                namedGroups[name] = g.Success ? g.Value : string.Empty;
            }

        return new RegexMatchItem(m.Value, m.Index, groups, namedGroups);
    }

    private static Regex BuildRegex(string pattern, bool ignoreCase, bool multiline, int timeoutMs)
    {
        if (string.IsNullOrEmpty(pattern))
            throw new SolneTorException(ErrorCodes.InvalidInput, ErrorMessages.PatternEmpty);

        // A timeout of zero or less falls back to 1000 ms.
        var timeout = TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 1000);

        var opts = RegexOptions.None;
        if (ignoreCase) opts |= RegexOptions.IgnoreCase;
        if (multiline) opts |= RegexOptions.Multiline;

        try
        {
            return new Regex(pattern, opts, timeout);
        }
        catch (ArgumentException ex)
        {
            // The constructor's ArgumentException message is appended to carry the parse detail.
            throw new SolneTorException(ErrorCodes.TextRegexInvalidPattern,
                ErrorMessages.RegexInvalidPattern + ex.Message, ex);
        }
    }
}
