/*
 * Bundles a template's token validation results: token and field counts, per-field checks, and
 * image names.
 */
using System.Collections.Generic;

namespace SolneTor.Core.Templating.TokenValidation;

public sealed record TokenValidationReport(
    int TotalTokenCount,
    int DistinctFieldCount,
    int UnknownFieldCount,
    IReadOnlyList<TokenFieldCheck> Fields,
    IReadOnlyList<string> ImageNames);
