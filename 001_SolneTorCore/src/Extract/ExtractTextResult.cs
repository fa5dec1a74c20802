using System.Collections.Generic;

namespace SolneTor.Core.Extract;

/// <summary>Результат extract-text.</summary>
public sealed record ExtractTextResult(IReadOnlyList<string> PagesText, string FullText);
