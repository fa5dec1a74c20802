/*
 * Immutable records carry inputs and results for the Base64, GUID and password text utilities;
 * every option parameter has a default, so callers set only what they change.
 */
using System.Collections.Generic;

namespace SolneTor.Core.TextUtils
{
    public sealed record Base64EncodeResult(string Base64);
    public sealed record Base64DecodeResult(string Text);
    public sealed record GenerateGuidOptions
    (
        string Format = "D",
        int Count = 1
    );
    /// <summary>
    /// Guids is a list so that one result can hold several values, matching the Count option.
    /// </summary>
    public sealed record GenerateGuidResult(IReadOnlyList<string> Guids);
    public sealed record GeneratePasswordOptions
    (
        int Length = 16,
        bool IncludeUpper = true,
        bool IncludeLower = true,
        bool IncludeDigits = true,
        bool IncludeSymbols = true,
        string CustomCharset = null,
        int Count = 1
    );
}
