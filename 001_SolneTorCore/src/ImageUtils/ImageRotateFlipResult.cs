namespace SolneTor.Core.ImageUtils
{
    /// <summary>Result of a rotate/flip operation.</summary>
    public sealed record ImageRotateFlipResult(byte[] Content, int Width, int Height);
}
