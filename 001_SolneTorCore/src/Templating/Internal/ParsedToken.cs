/*
 * Holds one parsed template token's kind and raw text, plus optional kind-specific details.
 */
using System.Collections.Generic;

namespace SolneTor.Core.Templating.Internal;

/// <summary>
/// Every member after RawToken defaults to null when left unset.
/// </summary>
internal sealed record ParsedToken(
    TemplateTokenKind Kind,
    string RawToken,
    string? Path = null,
    string? Format = null,
    string? ImageName = null,
    IReadOnlyDictionary<string, string>? ImageAttributes = null,
    AggregateKind? AggregateKind = null
);
