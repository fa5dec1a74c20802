/*
 * Requires Meta; file name, content, content type, Files and ResultJson all default to null.
 */
using System.Collections.Generic;

namespace SolneTor.Core.Envelope;

public sealed record OperationResult(
    OperationMeta Meta,
    string? FileName = null,
    byte[]? Content = null,
    string? ContentType = null,
    IReadOnlyList<FileOutput>? Files = null,
    string? ResultJson = null);
