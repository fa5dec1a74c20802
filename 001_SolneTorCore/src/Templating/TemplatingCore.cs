using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace SolneTor.Core.Templating;

/// <summary>
/// Context a caller hands to <see cref="BuiltInTokens.Merge"/> for each document it renders.
/// </summary>
public sealed record BuiltInTokenContext(
    DateTime AsOfLocal,
    string? UserName = null,
    string? UserEmail = null
);

/// <summary>
/// Explicitly passing null for OnMissing overrides the "error" default rather than restoring it.
/// </summary>
public sealed record TemplateDocxOptions(
    string? Culture = null,
    string? OnMissing = "error",
    IReadOnlyDictionary<string, byte[]>? Images = null,
    string? OutputFormat = null,
    string? PdfConformance = null
);
