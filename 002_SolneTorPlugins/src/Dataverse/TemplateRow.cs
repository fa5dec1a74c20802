/*
 * Immutable positional record with value equality that groups one template's id, name, version,
 * bound table, type, manifest FetchXml and active flag.
 */
using System;

namespace SolneTor.Plugins.Dataverse;

internal sealed record TemplateRow(
    Guid Id,
    string Name,
    string Version,
    string BoundTable,
    string TemplateType,
    string BindingManifestFetchXml,
    bool IsActive);
