using System.Collections.Generic;

namespace SolneTor.Core.Templating.TokenValidation;

/// <summary>One distinct data-field path found in the template, and whether it resolves.</summary>
public sealed record TokenFieldCheck(
    string NormalizedPath,
    bool IsKnown,
    string? Suggestion,
    int OccurrenceCount,
    IReadOnlyList<string> RawTokens);
