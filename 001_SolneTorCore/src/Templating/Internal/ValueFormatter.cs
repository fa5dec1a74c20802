using System;
using System.Globalization;
using System.Text.Json;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal;

internal static class ValueFormatter
{
    /// <summary>
    /// Renders a resolved data value to text. Without a format the raw value is returned;
    /// with a format it is applied, in the given culture, to numbers and to strings that
    /// parse as a date or a number.
    /// </summary>
    public static string Render(JsonElement? value, string? format, CultureInfo culture)
    {
        if (value is null)
        {
            return string.Empty;
        }

        var element = value.Value;

        // With no format, numbers keep their source text. For example, 1.50 stays "1.50" and is
        // not normalised.
        if (format is null)
        {
            return RenderRaw(element);
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Null:
                return string.Empty;

            case JsonValueKind.Number:
                // GetDecimal throws on numbers outside the decimal range, such as 1e400.
                var number = element.GetDecimal();
                return number.ToString(format, culture);

            case JsonValueKind.String:
                var raw = element.GetString() ?? string.Empty;
                // Date parsing is tried before number parsing, so a string the culture reads as a
                // date is formatted as a date; a plain number such as "1.5", which some cultures
                // also read as a day and month, stays a number.
                if (!decimal.TryParse(raw, NumberStyles.Float, culture, out _)
                    && DateTime.TryParse(raw, culture, DateTimeStyles.None, out var date))
                {
                    return date.ToString(format, culture);
                }

                // NumberStyles.Any accepts currency symbols, thousands separators and exponents in
                // the given culture.
                if (decimal.TryParse(raw, NumberStyles.Any, culture, out var decimalValue))
                {
                    return decimalValue.ToString(format, culture);
                }

                throw new SolneTorException(ErrorCodes.TemplateInvalidFormat, $"Cannot apply format `{format}` to value \"{raw}\".");

            default:
                throw new SolneTorException(ErrorCodes.TemplateInvalidFormat, $"Cannot apply format `{format}` to a {DescribeKind(element.ValueKind)} value.");
        }
    }

    /// <summary>
    /// True and false render as "True" and "False", the .NET bool strings, not JSON's lowercase.
    /// </summary>
    private static string RenderRaw(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => bool.TrueString,
        JsonValueKind.False => bool.FalseString,
        JsonValueKind.Null => string.Empty,
        _ => element.GetRawText(),
    };

    /// <summary>
    /// Truthy: non-null, non-false, non-zero, non-empty-string, non-empty-array.
    /// </summary>
    public static bool IsTruthy(JsonElement? value) => value switch
    {
        null => false,
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        { ValueKind: JsonValueKind.Null } => false,
        { ValueKind: JsonValueKind.Number } v => v.GetDecimal() != 0m,
        { ValueKind: JsonValueKind.String } v => !string.IsNullOrEmpty(v.GetString()),
        { ValueKind: JsonValueKind.Array } v => v.GetArrayLength() > 0,
        { ValueKind: JsonValueKind.Object } => true,
        _ => false,
    };

    private static string DescribeKind(JsonValueKind kind) => kind switch
    {
        JsonValueKind.True or JsonValueKind.False => "boolean",
        JsonValueKind.Object => "object",
        JsonValueKind.Array => "array",
        JsonValueKind.Null => "null",
        _ => kind.ToString(),
    };
}
