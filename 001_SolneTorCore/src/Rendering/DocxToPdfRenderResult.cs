using System.Collections.Generic;

namespace SolneTor.Core.Rendering;

/// <summary>
/// Rendering result: the produced PDF content and, when there are any, the render engine's warnings.
/// </summary>
/// <param name="Content">The produced PDF bytes.</param>
/// <param name="PageCount">Page count of the resulting PDF.</param>
/// <param name="Warnings">Warning and information messages from the render engine; empty when there are none.</param>
public sealed record DocxToPdfRenderResult(
    byte[] Content,
    int PageCount,
    IReadOnlyList<string> Warnings);
