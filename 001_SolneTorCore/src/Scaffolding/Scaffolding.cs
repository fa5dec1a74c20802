using System.Collections.Generic;
using System.Linq;

namespace SolneTor.Core.Scaffolding;

/// <summary>
/// Captured form schema consumed by the scaffold generator.  Frontends
/// flatten their native form representation (Forms engine fields,
/// Microform JSON, Verse Canvas items) into a list of these records
/// before calling <see cref="TemplateScaffold.Generate"/>.  Keeping the
/// scaffolder decoupled from any specific form-data shape lets this
/// extension ship in both binaries without dragging Forms-deprecated
/// types into the deployable.
/// </summary>
/// <param name="LogicalName">
/// Internal name / GUID without braces.  Used to build the
/// <c>{{ Form[&lt;name&gt;] }}</c> token and the <c>id="FRM_&lt;name&gt;"</c>
/// HTML attribute.
/// </param>
/// <param name="DisplayLabel">
/// Human label.  Used for the table-row first cell, the
/// <c>data-vd-prompt</c> attribute, and the section heading.
/// </param>
/// <param name="IsPrimaryName">
/// True when this field is the canonical "customer / employee <em>name</em>"
/// column.  Drives the front-page title when scaffolding picks a Title block.
/// </param>
public sealed record ScaffoldField(
    string LogicalName,
    string DisplayLabel,
    bool IsPrimaryName = false);

/// <summary>
/// Lightweight options for the scaffolder.  Style controls the broad
/// document flavour (letter / report / invoice); the per-style layout
/// lives in the scaffolder's style branch.  Title is used for the
/// <c>&lt;title&gt;</c> element and (for the report style) the H1.
/// </summary>
public sealed record TemplateScaffoldOptions(
    string Style,
    string? Title = null);

/// <summary>
/// Output of the scaffolder.  Html is the starter document; FileName is
/// the suggested save location; LineItemsKnownTokenPaths is the closed list of
/// field-token paths the scaffolder wrote that are NOT line-item paths,
/// so the caller can pass it to
/// <see cref="TemplateUsageVerifier.Analyze"/> to filter "custom-looking"
/// paths that are in fact baked into the starter.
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
