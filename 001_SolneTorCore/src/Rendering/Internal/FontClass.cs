/*
 * Font classes with fixed numbers; Sans is zero, so it is the default value.
 */
namespace SolneTor.Core.Rendering.Internal
{
    internal enum FontClass
    {
        Sans = 0,
        Serif = 1,
        Monospace = 2,
    }
}
