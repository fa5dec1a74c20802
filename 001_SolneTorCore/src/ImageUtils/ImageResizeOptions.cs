namespace SolneTor.Core.ImageUtils;

/// <summary>
/// Either dimension may be null; Mode is any string, defaulting to "max".
/// </summary>
public sealed record ImageResizeOptions(int? Width, int? Height, string Mode = "max");
