using System.Collections.Generic;
using System.Linq;

namespace SolneTor.Core.Scaffolding;

/// <summary>
/// One column of a table, as consumed by the scaffold generator.  Callers
/// build a list of these from the table's metadata before calling
/// <see cref="TemplateScaffoldOperation.Execute"/>.
/// </summary>
/// <param name="LogicalName">
/// Column logical name.  Used to build the field token bound to the table.
/// </param>
/// <param name="DisplayLabel">
/// Human label.  Used for field-line labels and for matching line-item hints.
/// </param>
/// <param name="IsPrimaryName">
/// True when this field is the table's primary name column, which the
/// scaffolder places first.
/// </param>
public sealed record ScaffoldField(
    string LogicalName,
    string DisplayLabel,
    bool IsPrimaryName = false);

/// <summary>
/// Lightweight options for the scaffolder.  Style controls the broad
/// document flavour (blank / letter / invoice / quote); the per-style layout
/// lives in the scaffolder's style branch.  Title is used for the heading.
/// </summary>
public sealed record TemplateScaffoldOptions(
    string Style,
    string? Title = null);

/// <summary>
/// Output of the scaffolder.  Html is the starter document; FileName is
/// the suggested file name; LineItemsKnownTokenPaths is the closed list of
/// line-item paths the scaffolder wrote (the relationship path, then the
/// child column names), so the caller can count them as known when it
/// checks the starter's tokens.
/// </summary>
/// <remarks>
/// LineItemsKnownTokenPaths is an IReadOnlyList rather than IImmutableList
/// to keep us off the System.Collections.Immutable shim.
/// Callers materialise via .ToList() if they need to mutate.
/// </remarks>
public sealed record TemplateScaffoldResult(
    string Html,
    string FileName,
    IReadOnlyList<string> LineItemsKnownTokenPaths);
