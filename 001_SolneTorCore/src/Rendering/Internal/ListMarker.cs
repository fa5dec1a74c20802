namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// The bullet or number drawn beside the first line of a list paragraph, with the run style of
/// its numbering level.
/// </summary>
internal sealed record ListMarker(string Text, RunStyle Style);
