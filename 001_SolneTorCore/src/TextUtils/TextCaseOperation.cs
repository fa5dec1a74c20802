/*
 * Converts text to one of eight named case styles. Execute normalises the mode name and dispatches
 * to a string call or a private helper. The camel, pascal, snake and kebab modes first break the
 * text into words with WordSplitter, which drops every character that is not a letter or digit.
 * Unknown modes raise TextUnsupportedCaseMode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.TextUtils;

/// <summary>
/// Case conversion. All modes use InvariantCulture for determinism; avoiding culture-dependent
/// ToUpper/ToLower so the output is byte-identical regardless of the host locale.
/// </summary>
public static class TextCaseOperation
{
    /// <summary>Matches runs of letters and digits; any other character (including underscore and hyphen) separates words.</summary>
    private static readonly Regex WordSplitter = new Regex(@"[\p{L}\p{Nd}]+", RegexOptions.Compiled);

    public static TextCaseResult Execute(string input, TextCaseOptions options)
    {
        if (options == null || string.IsNullOrEmpty(options.Mode))
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                "Case mode is required.");
        }

        string source = input ?? string.Empty;
        // The mode is trimmed and lowercased, so " Upper " selects upper. Title lowercases first
        // because ToTitleCase leaves all-capital words as they are. Snake and kebab do not split
        // inside a word, so "fooBar" becomes "foobar".
        string? output = options.Mode.Trim().ToLowerInvariant() switch
        {
            "upper" => source.ToUpperInvariant(),
            "lower" => source.ToLowerInvariant(),
            "title" => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(source.ToLowerInvariant()),
            "sentence" => ToSentenceCase(source),
            "camel" => ToCamelOrPascal(source, pascal: false),
            "pascal" => ToCamelOrPascal(source, pascal: true),
            "snake" => string.Join("_", Words(source)).ToLowerInvariant(),
            "kebab" => string.Join("-", Words(source)).ToLowerInvariant(),
            _ => throw new SolneTorException(
                ErrorCodes.TextUnsupportedCaseMode,
                "Unknown case mode '" + options.Mode + "'. Use upper, lower, title, sentence, camel, pascal, snake, or kebab."),
        };
        return new TextCaseResult(output);
    }

    /// <summary>
    /// The text is lowercased, then the first letter and the first letter after each '.', '!' or
    /// '?' are raised. For example, "HELLO. world" becomes "Hello. World".
    /// </summary>
    private static string ToSentenceCase(string text)
    {
        if (text.Length == 0)
        {
            return text;
        }
        var builder = new StringBuilder(text.ToLowerInvariant());
        bool capitalizeNext = true;
        for (int i = 0; i < builder.Length; i++)
        {
            if (capitalizeNext && char.IsLetter(builder[i]))
            {
                builder[i] = char.ToUpperInvariant(builder[i]);
                capitalizeNext = false;
            }
            if (builder[i] is '.' or '!' or '?')
            {
                capitalizeNext = true;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The first word is fully lowercased for camel. Every other word, and the first word for
    /// pascal, gets an uppercase first letter and a lowercased rest. For example, "hello_world-X"
    /// gives "helloWorldX" for camel and "HelloWorldX" for pascal.
    /// </summary>
    private static string ToCamelOrPascal(string text, bool pascal)
    {
        List<string> words = Words(text);
        var builder = new StringBuilder();
        for (int i = 0; i < words.Count; i++)
        {
            string lower = words[i].ToLowerInvariant();
            if (lower.Length == 0)
            {
                continue;
            }
            if (i == 0 && !pascal)
            {
                builder.Append(lower);
                continue;
            }
            builder.Append(char.ToUpperInvariant(lower[0]));
            builder.Append(lower, 1, lower.Length - 1);
        }
        return builder.ToString();
    }

    /// <summary>
    /// A null input yields an empty list, so the callers return an empty string.
    /// </summary>
    private static List<string> Words(string text)
    {
        return WordSplitter
            .Matches(text ?? string.Empty)
            .Cast<Match>()
            .Select(m => m.Value)
            .Where(w => w.Length > 0)
            .ToList();
    }
}
