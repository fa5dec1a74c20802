/*
 * Immutable records for a data row, options for a batch run, and one produced document as bytes
 * with its content type.
 */
using System.Collections.Generic;

namespace SolneTor.Core.TemplateFromRow
{
    public sealed record DataverseAttributeValue(object? Raw, string? Formatted);

    /// <summary>
    /// Related nests child rows of this same type under each key, so a row can form a tree of any
    /// depth.
    /// </summary>
    public sealed record DataverseRow(
        string EntityLogicalName,
        string Id,
        IReadOnlyDictionary<string, DataverseAttributeValue> Attributes,
        IReadOnlyDictionary<string, IReadOnlyList<DataverseRow>> Related);

    public sealed record TemplateBatchOptions(
        string? Culture = null,
        string OnMissing = "error",
        string? FetchXml = null,
        bool IncludeProvenance = true,
        string BatchOutput = "zip",
        string? FileNameField = null,
        string? PdfConformance = null);

    public sealed record TemplateBatchDocument(string FileName, byte[] Content, string ContentType);
}
