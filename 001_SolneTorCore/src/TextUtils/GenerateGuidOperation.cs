using SolneTor.Core.Envelope;

namespace SolneTor.Core.TextUtils;

/// <summary>GUID generation.</summary>
public static class GenerateGuidOperation
{
    // Guid.ToString format specifiers accepted by this operation (compared case-insensitively).
    private static readonly HashSet<string> ValidFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "d", "D", "n", "N", "x",
    };

    /// <summary>
    /// Generates one or more GUIDs in the requested format.
    /// </summary>
    public static GenerateGuidResult Execute(GenerateGuidOptions? options)
    {
        options ??= new GenerateGuidOptions("D", 1);
        // Both null and an empty format fall back to "D", the hyphenated form.
        var format = string.IsNullOrEmpty(options.Format) ? "D" : options.Format;

        // The set compares without regard to case, so an upper-case letter is accepted wherever
        // its lower-case form is listed.
        if (!ValidFormats.Contains(format))
            throw new SolneTorException(ErrorCodes.TextInvalidGuidFormat, $"GUID format '{options.Format}' not supported (valid: d, D, n, N, x, X).");

        // A zero or negative count yields exactly one GUID and never an empty list.
        var count = options.Count > 0 ? options.Count : 1;
        // The capacity is set to count, since exactly that many strings are added.
        var guids = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            guids.Add(Guid.NewGuid().ToString(format));
        }

        return new GenerateGuidResult(guids);
    }
}
