namespace SolneTor.Core.Rendering.Internal
{
    /// <summary>
    /// Converts OOXML measurement units to points; 1 pt = 20 twips = 2 half-points = 8
    /// eighth-points = 12700 EMU, e.g. 914400 EMU = 72 pt.
    /// </summary>
    internal static class Units
    {
        // TWIPS to PT = 1/20
        public static double TwipsToPoints(double twips)
            => twips / 20.0;

        // HALF-POINTS to PT = 1/2
        public static double HalfPointsToPoints(double halfPoints)
            => halfPoints / 2.0;

        // EMU to PT = 1/12700
        public static double EmuToPoints(long emu)
            => emu / 12700.0;

        // EIGHTH-POINTS to PT = 1/8
        public static double EighthPointsToPoints(double eighths)
            => eighths / 8.0;
    }
}
