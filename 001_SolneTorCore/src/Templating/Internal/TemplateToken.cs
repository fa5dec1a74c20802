/*
 * Carries the same token data as ParsedToken, with a Wordprocessing Paragraph reference and
 * FlatStart and FlatEnd integers added.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Templating.Internal;

/// <summary>
/// Kind, Paragraph, FlatStart, FlatEnd and RawToken are required, and the later optional members
/// default to null.
/// </summary>
internal sealed record TemplateToken(
    TemplateTokenKind Kind,
    Paragraph Paragraph,
    int FlatStart,
    int FlatEnd,
    string RawToken,
    string? Path = null,
    string? Format = null,
    string? ImageName = null,
    IReadOnlyDictionary<string, string>? ImageAttributes = null,
    AggregateKind? AggregateKind = null
);
