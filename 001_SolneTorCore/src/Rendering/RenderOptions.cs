namespace SolneTor.Core.Rendering;

/// <summary>Options for <see cref="DocxToPdfRenderer.Render"/>.</summary>
public sealed record RenderOptions;
