namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// Colour defaults the renderer falls back to where the document sets none; BodyColorHex is
/// "#RRGGBB".
/// </summary>
internal sealed record RenderStyleProfile(string BodyColorHex)
{
    public static readonly RenderStyleProfile DocxComfortable = new("#000000");
}
