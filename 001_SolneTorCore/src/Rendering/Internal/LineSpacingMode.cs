/*
 * Line spacing modes with fixed numbers; Auto is zero, so it is the default value.
 */
namespace SolneTor.Core.Rendering.Internal
{
    internal enum LineSpacingMode
    {
        Auto = 0,
        Exact = 1,
        AtLeast = 2,
    }
}
