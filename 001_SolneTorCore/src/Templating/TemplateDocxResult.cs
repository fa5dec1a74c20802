using System;

namespace SolneTor.Core.Templating;

/// <summary>
/// The bytes of a rendered .docx template.
/// </summary>
public sealed record TemplateDocxResult(byte[] Content);

/// <summary>
/// Per-render deadline tracking. <c>ElapsedSince</c> returns the time already spent since the
/// render began; <c>Limit</c> is the cutoff.
/// </summary>
public sealed record RenderBudget(TimeSpan Limit, Func<TimeSpan> ElapsedSince);
