/*
 * Aggregate kinds with fixed numbers; Sum is zero, so it is the default value.
 */
namespace SolneTor.Core.Templating.Internal
{
    internal enum AggregateKind
    {
        Sum = 0,
        Count = 1,
        Average = 2,
        Min = 3,
        Max = 4,
    }
}
